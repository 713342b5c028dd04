// Stand-in for UnityEngine.Object: identity, names, destruction (fake null), cloning and finding live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int s_NextId = 0;
        int m_InstanceID;
        string m_Name;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        internal bool m_DontDestroyOnLoad;
        internal bool m_Awoken, m_EnabledCalled, m_Started;

        public Object()
        {
            m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextId) * 2;
            m_Name = "";
            LifeCycle.Register(this);
        }

        internal Object ShallowCopy()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextId) * 2;
            o.m_Destroyed = o.m_DestroyQueued = o.m_DontDestroyOnLoad = o.m_Awoken = o.m_EnabledCalled = o.m_Started = false;
            LifeCycle.Register(o);
            return o;
        }

        // Called once the engine has destroyed this object (after OnDestroy); engine types release what they hold here.
        internal virtual void OnDestroyedByEngine() { }

        public string name
        {
            get { return GetName(); }
            set { SetName(value ?? ""); }
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) { m_Name = value; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !IsAlive(this));
        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x), yNull = !IsAlive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) { PlayerLoop.ScheduleDestroy(obj, Time.time + t); return; }
            PlayerLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            LifeCycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go = go.transform.root.gameObject;
                go.m_DontDestroyOnLoad = true;
                go.SetScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
            }
            target.m_DontDestroyOnLoad = true;
        }

        // ---- cloning ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        // ---- finding ----
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (Object o in LifeCycle.LiveObjects())
            {
                if (!type.IsInstanceOfType(o) || !IsAlive(o)) continue;
                if (o is Component ac && ac.gameObject != null && ac.gameObject.IsAssetTree) continue;
                if (o is GameObject ag && ag.IsAssetTree) continue;
                if (!includeInactive)
                {
                    if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include).Cast<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.GetInstanceID());
            return found.ToArray();
        }
    }
}
