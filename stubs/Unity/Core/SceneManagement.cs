// Stand-in for UnityEngine.SceneManagement: one scene made by the host (scenes are not loaded from files), plus DontDestroyOnLoad.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

        internal SceneManager.SceneData Data => SceneManager.Get(m_Handle);

        public int handle => m_Handle;
        public bool IsValid() => Data != null;
        public string name { get => Data?.name; set { if (Data != null) Data.name = value; } }
        public string path => Data?.path ?? "";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool isDirty => false;
        public bool isSubScene { get; set; }

        public int rootCount
        {
            get { var list = new List<GameObject>(); GetRootGameObjects(list); return list.Count; }
        }

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (var o in LifeCycle.LiveObjects())
                if (o is GameObject go && go.transform.parent == null && !go.m_IsAsset && go.scene.m_Handle == m_Handle) rootGameObjects.Add(go);
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public string name; public string path; public int buildIndex; public bool loaded; }

        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<int> s_Loaded = new List<int>();
        static int s_Next = 1;
        static int s_Active;
        static int s_DontDestroy;

        static SceneManager()
        {
            s_Active = Add(Environment.GetEnvironmentVariable("UNITY_SCENE_NAME") ?? "Main", 0);
            s_DontDestroy = Add("DontDestroyOnLoad", -1);
            s_Loaded.Remove(s_DontDestroy);
        }

        static int Add(string name, int buildIndex)
        {
            int h = s_Next++;
            s_Scenes[h] = new SceneData { name = name, path = "Assets/Scenes/" + name + ".unity", buildIndex = buildIndex, loaded = true };
            s_Loaded.Add(h);
            return h;
        }

        internal static SceneData Get(int handle) => s_Scenes.TryGetValue(handle, out var d) ? d : null;
        internal static Scene DontDestroyOnLoadScene => new Scene(s_DontDestroy);
        internal static bool HasScene(string name) { foreach (var d in s_Scenes.Values) if (d.name == name && d.buildIndex >= 0) return true; return false; }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_Loaded.Count;
        public static int loadedSceneCount => s_Loaded.Count;
        public static int sceneCountInBuildSettings { get { int n = 0; foreach (var d in s_Scenes.Values) if (d.buildIndex >= 0) n++; return n; } }

        public static Scene GetActiveScene() => new Scene(s_Active);
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index]);
        public static Scene GetSceneByName(string name) { foreach (var h in s_Loaded) if (s_Scenes[h].name == name) return new Scene(h); return default; }
        public static Scene GetSceneByBuildIndex(int buildIndex) { foreach (var h in s_Loaded) if (s_Scenes[h].buildIndex == buildIndex) return new Scene(h); return default; }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = GetActiveScene();
            s_Active = scene.m_Handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static Scene CreateScene(string sceneName)
        {
            var s = new Scene(Add(sceneName, -1));
            return s;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.isLoaded) return;
            if (go.transform.parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            go.SetScene(scene);
        }

        // Loading a scene: the host builds scene content; here a Single load unloads the other scenes' objects
        // (DontDestroyOnLoad ones stay) and announces the named scene.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { LoadScene(sceneName, parameters.loadSceneMode); return GetSceneByName(sceneName); }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            PlayerLoop.Post(() => DoLoad(sceneName, mode));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            PlayerLoop.Post(() => { DoLoad(sceneName, mode); op.MarkDone(); });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            PlayerLoop.Post(() => { Unload(scene.m_Handle); op.MarkDone(); });
            return op;
        }

        static string NameOf(int buildIndex)
        {
            foreach (var d in s_Scenes.Values) if (d.buildIndex == buildIndex) return d.name;
            return "Scene" + buildIndex;
        }

        static void Unload(int handle)
        {
            if (!s_Loaded.Contains(handle)) return;
            foreach (var go in new Scene(handle).GetRootGameObjects()) LifeCycle.DestroyNow(go);
            s_Loaded.Remove(handle);
            s_Scenes[handle].loaded = false;
            sceneUnloaded?.Invoke(new Scene(handle));
        }

        static void DoLoad(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var h in s_Loaded.ToArray()) Unload(h);
            int buildIndex = -1;
            foreach (var d in s_Scenes.Values) if (d.name == sceneName && d.buildIndex >= 0) buildIndex = d.buildIndex;
            int handle = Add(sceneName, buildIndex < 0 ? sceneCountInBuildSettings : buildIndex);
            var scene = new Scene(handle);
            if (mode == LoadSceneMode.Single) { var old = GetActiveScene(); s_Active = handle; activeSceneChanged?.Invoke(old, scene); }
            Time.s_TimeSinceLevelLoadStart = Time.s_Time;
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
