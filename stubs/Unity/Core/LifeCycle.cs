// Stand-in for the engine's object registry and script messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Life-cycle messages of one script type, found once by reflection (private methods of base classes included).
    internal sealed class ScriptMessages
    {
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus, OnApplicationPause;
        public int ExecutionOrder;
        public bool HasFrameMessages => Start != null || Update != null || LateUpdate != null || FixedUpdate != null || OnGUI != null;

        static readonly Dictionary<Type, ScriptMessages> s_Cache = new Dictionary<Type, ScriptMessages>();

        public static ScriptMessages Get(Type type)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(type, out var m)) return m;
                m = new ScriptMessages();
                m.Awake = Find(type, "Awake");
                m.OnEnable = Find(type, "OnEnable");
                m.Start = Find(type, "Start");
                m.Update = Find(type, "Update");
                m.LateUpdate = Find(type, "LateUpdate");
                m.FixedUpdate = Find(type, "FixedUpdate");
                m.OnGUI = Find(type, "OnGUI");
                m.OnDisable = Find(type, "OnDisable");
                m.OnDestroy = Find(type, "OnDestroy");
                m.OnApplicationQuit = Find(type, "OnApplicationQuit");
                m.OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool));
                m.OnApplicationPause = Find(type, "OnApplicationPause", typeof(bool));
                var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                m.ExecutionOrder = order?.order ?? 0;
                s_Cache[type] = m;
                return m;
            }
        }

        static MethodInfo Find(Type type, string name, params Type[] args)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                var mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (mi != null && !mi.IsAbstract && !mi.ContainsGenericParameters) return mi;
            }
            return null;
        }
    }

    internal static class LifeCycle
    {
        static readonly object s_Lock = new object();
        static readonly List<Object> s_Live = new List<Object>();
        static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();
        static readonly List<Component> s_Scripts = new List<Component>();
        static int s_DeadCount;

        public static void Register(Object o)
        {
            PlayerLoop.EnsureMainThread();
            lock (s_Lock)
            {
                if (o is GameObject || o is Component || o is ScriptableObject) s_Live.Add(o);
                else
                {
                    if (s_Assets.Count > 1024 && s_Assets.Count % 1024 == 0) s_Assets.RemoveAll(w => !w.TryGetTarget(out var t) || t.m_Destroyed);
                    s_Assets.Add(new WeakReference<Object>(o));
                }
            }
        }

        public static List<Object> LiveObjects()
        {
            var list = new List<Object>();
            lock (s_Lock)
            {
                foreach (var o in s_Live) if (!o.m_Destroyed) list.Add(o);
                foreach (var w in s_Assets) if (w.TryGetTarget(out var t) && !t.m_Destroyed) list.Add(t);
            }
            return list;
        }

        static void Unregister(Object o)
        {
            lock (s_Lock)
            {
                s_DeadCount++;
                if (s_DeadCount > 256)
                {
                    s_Live.RemoveAll(x => x.m_Destroyed);
                    s_Scripts.RemoveAll(x => x.m_Destroyed);
                    s_DeadCount = 0;
                }
            }
        }

        // Scripts with Start/Update/LateUpdate/FixedUpdate/OnGUI, kept in execution order.
        public static Component[] ScriptsSnapshot()
        {
            lock (s_Lock) return s_Scripts.ToArray();
        }

        internal static void AddScript(Component c)
        {
            var m = ScriptMessages.Get(c.GetType());
            if (!m.HasFrameMessages) return;
            lock (s_Lock)
            {
                int i = s_Scripts.Count;
                while (i > 0 && ScriptMessages.Get(s_Scripts[i - 1].GetType()).ExecutionOrder > m.ExecutionOrder) i--;
                s_Scripts.Insert(i, c);
            }
        }

        public static void Call(Object target, MethodInfo method, params object[] args)
        {
            if (method == null) return;
            object result;
            try
            {
                result = method.Invoke(target, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
                return;
            }
            if (result is IEnumerator routine && target is MonoBehaviour mb && Object.IsAlive(mb)) mb.StartCoroutine(routine);
        }

        public static bool IsEnabledFlag(Component c) => !(c is Behaviour b) || b.m_Enabled;

        // A component was just attached to its GameObject.
        public static void ComponentAdded(Component c)
        {
            AddScript(c);
            if (c.gameObject.activeInHierarchy) Refresh(c, true);
        }

        public static void ScriptableObjectCreated(ScriptableObject so)
        {
            var m = ScriptMessages.Get(so.GetType());
            so.m_Awoken = true;
            Call(so, m.Awake);
            if (so.m_Destroyed) return;
            so.m_EnabledCalled = true;
            Call(so, m.OnEnable);
        }

        // Brings Awake/OnEnable/OnDisable of one component in line with its GameObject's activity and its enabled flag.
        public static void Refresh(Component c, bool goActive)
        {
            if (c.m_Destroyed) return;
            var m = ScriptMessages.Get(c.GetType());
            if (goActive && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Call(c, m.Awake);
                if (c.m_Destroyed || c.gameObject == null) return;
                goActive = c.gameObject.activeInHierarchy;
            }
            bool shouldEnable = goActive && c.m_Awoken && IsEnabledFlag(c);
            if (shouldEnable && !c.m_EnabledCalled)
            {
                c.m_EnabledCalled = true;
                Call(c, m.OnEnable);
            }
            else if (!shouldEnable && c.m_EnabledCalled)
            {
                c.m_EnabledCalled = false;
                Call(c, m.OnDisable);
            }
            if (!goActive && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        public static void RefreshHierarchy(GameObject go)
        {
            if (go == null || go.m_Destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.ComponentsSnapshot()) Refresh(c, active);
            var t = go.transform;
            if (t == null) return;
            for (int i = 0; i < t.childCount; i++) RefreshHierarchy(t.GetChild(i).gameObject);
        }

        // ---- destruction ----
        public static void DestroyNow(Object obj)
        {
            if (obj == null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    if (t.gameObject != null && !t.gameObject.m_Destroyed) { Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); }
                    break;
                case Component c: DestroyComponent(c, true); break;
                case ScriptableObject so:
                    {
                        var m = ScriptMessages.Get(so.GetType());
                        if (so.m_EnabledCalled) { so.m_EnabledCalled = false; Call(so, m.OnDisable); }
                        if (so.m_Awoken) Call(so, m.OnDestroy);
                        so.m_Destroyed = true;
                        Unregister(so);
                        break;
                    }
                default:
                    obj.m_Destroyed = true;
                    obj.OnDestroyedByEngine();
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed || go.m_BeingDestroyed) return;
            go.m_BeingDestroyed = true;
            var comps = go.ComponentsSnapshot();
            foreach (var c in comps)
            {
                if (c.m_EnabledCalled) { c.m_EnabledCalled = false; Call(c, ScriptMessages.Get(c.GetType()).OnDisable); }
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
            }
            var t = go.transform;
            if (t != null)
                foreach (var child in t.ChildrenSnapshot()) DestroyGameObject(child.gameObject);
            foreach (var c in go.ComponentsSnapshot()) DestroyComponent(c, false);
            t?.DetachFromParent();
            go.m_Destroyed = true;
            go.ClearComponents();
            Unregister(go);
        }

        static void DestroyComponent(Component c, bool detach)
        {
            if (c.m_Destroyed) return;
            var m = ScriptMessages.Get(c.GetType());
            if (c.m_EnabledCalled) { c.m_EnabledCalled = false; Call(c, m.OnDisable); }
            if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
            if (c.m_Awoken) Call(c, m.OnDestroy);
            c.m_Destroyed = true;
            c.OnDestroyedByEngine();
            if (detach && c.gameObject != null) c.gameObject.RemoveComponent(c);
            Unregister(c);
        }

        // ---- application quit: OnApplicationQuit to every script, then the scene and assets are unloaded ----
        public static void ApplicationQuit()
        {
            foreach (var o in LiveObjects())
            {
                if (o is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject != null && !mb.gameObject.IsAssetTree) Call(mb, ScriptMessages.Get(mb.GetType()).OnApplicationQuit);
            }
            Application.RaiseQuitting();
            foreach (var o in LiveObjects())
                if (o is GameObject go && !go.m_Destroyed && go.transform != null && go.transform.parent == null) DestroyGameObject(go);
            foreach (var o in LiveObjects())
                if (o is ScriptableObject so && !so.m_Destroyed && so.m_EnabledCalled) { so.m_EnabledCalled = false; Call(so, ScriptMessages.Get(so.GetType()).OnDisable); }
        }

        public static void SendToAllScripts(Func<ScriptMessages, MethodInfo> pick, params object[] args)
        {
            foreach (var o in LiveObjects())
                if (o is MonoBehaviour mb && !mb.m_Destroyed && mb.m_Awoken) Call(mb, pick(ScriptMessages.Get(mb.GetType())), args);
        }
    }
}
