// Stand-in for UnityEngine.MonoBehaviour: coroutines, Invoke/InvokeRepeating and print.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal readonly List<InvokeEntry> m_Invokes = new List<InvokeEntry>();

        public bool useGUILayout { get; set; } = true;
        public bool runInEditMode { get; set; }

        public static void print(object message) => Debug.Log(message);

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("Coroutine is null"); return null; }
            if (m_Destroyed) return null;
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!", this);
                return null;
            }
            var co = new Coroutine(this, routine, null);
            m_Coroutines.Add(co);
            co.Step();
            PlayerLoop.RegisterCoroutine(co);
            return co;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var mi = FindMethod(methodName, value == null ? 0 : 1);
            if (mi == null || !typeof(IEnumerator).IsAssignableFrom(mi.ReturnType))
            {
                Debug.LogError($"Coroutine '{methodName}' couldn't be started!", this);
                return null;
            }
            var routine = (IEnumerator)mi.Invoke(this, value == null ? null : new[] { value });
            var co = StartCoroutine(routine);
            if (co != null) co.m_MethodName = methodName;
            return co;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (var co in m_Coroutines.ToArray()) if (co.m_Root == routine) co.Stop();
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
        }

        public void StopCoroutine(string methodName)
        {
            foreach (var co in m_Coroutines.ToArray()) if (co.m_MethodName == methodName) co.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }

        // ---- Invoke ----
        internal sealed class InvokeEntry
        {
            public string MethodName;
            public MethodInfo Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        MethodInfo FindMethod(string methodName, int args)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == methodName && mi.GetParameters().Length == args) return mi;
            return null;
        }

        public void Invoke(string methodName, float time) => AddInvoke(methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            AddInvoke(methodName, time, repeatRate);
        }

        void AddInvoke(string methodName, float time, float repeat)
        {
            if (m_Destroyed) return;
            var mi = FindMethod(methodName, 0);
            if (mi == null)
            {
                Debug.LogError($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.", this);
                return;
            }
            m_Invokes.Add(new InvokeEntry { MethodName = methodName, Method = mi, Due = Time.timeAsDouble + Math.Max(0f, time), Repeat = repeat });
            PlayerLoop.RegisterInvoker(this);
        }

        public void CancelInvoke()
        {
            foreach (var e in m_Invokes) e.Cancelled = true;
            m_Invokes.Clear();
        }

        public void CancelInvoke(string methodName)
        {
            foreach (var e in m_Invokes) if (e.MethodName == methodName) e.Cancelled = true;
            m_Invokes.RemoveAll(e => e.MethodName == methodName);
        }

        public bool IsInvoking() => m_Invokes.Count > 0;
        public bool IsInvoking(string methodName) => m_Invokes.Exists(e => e.MethodName == methodName);

        // Runs the invokes that are due; returns false when none are left.
        internal bool RunDueInvokes(double now)
        {
            if (m_Destroyed) { m_Invokes.Clear(); return false; }
            foreach (var e in m_Invokes.ToArray())
            {
                if (e.Cancelled || e.Due > now) continue;
                if (e.Repeat > 0f) e.Due += e.Repeat;
                else { e.Cancelled = true; m_Invokes.Remove(e); }
                if (e.Repeat > 0f && e.Due <= now) e.Due = now + e.Repeat;
                LifeCycle.Call(this, e.Method);
                if (m_Destroyed) return false;
            }
            return m_Invokes.Count > 0;
        }
    }
}
