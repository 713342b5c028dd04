// Stand-in for UnityEngine.SceneManagement: one scene made by the host (scenes are not loaded from files), plus DontDestroyOnLoad.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }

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

        internal static Scene DontDestroyOnLoadScene => new Scene(s_DontDestroy);

        public static Scene GetActiveScene() => new Scene(s_Active);
    }
}
