// Stand-in for UnityEngine's coroutine types: Coroutine, YieldInstruction and the wait instructions, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, FixedUpdate, Custom, Async, Routine }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal string m_MethodName;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal bool m_Done;
        internal Wait m_Wait;
        int m_WaitFrame;
        double m_ResumeTime;
        CustomYieldInstruction m_Custom;
        AsyncOperation m_Async;
        bool m_Running;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            m_Owner = owner;
            m_Root = routine;
            m_MethodName = methodName;
            m_Stack.Push(routine);
        }

        internal bool IsReady(Wait phase)
        {
            if (m_Done || m_Running) return false;
            switch (m_Wait)
            {
                case Wait.NextFrame: return phase == Wait.NextFrame && Time.frameCount > m_WaitFrame;
                case Wait.Seconds: return phase == Wait.NextFrame && Time.frameCount > m_WaitFrame && Time.timeAsDouble >= m_ResumeTime;
                case Wait.EndOfFrame: return phase == Wait.EndOfFrame;
                case Wait.FixedUpdate: return phase == Wait.FixedUpdate && Time.frameCount > m_WaitFrame;
                case Wait.Custom: return phase == Wait.NextFrame && !m_Custom.keepWaiting;
                case Wait.Async: return phase == Wait.NextFrame && m_Async.isDone;
                default: return false;
            }
        }

        // Runs the routine (and the routines it yields) until it has to wait, or ends.
        internal void Step()
        {
            if (m_Running) return;
            m_Running = true;
            try
            {
                while (!m_Done)
                {
                    var top = m_Stack.Peek();
                    bool moved;
                    try { moved = top.MoveNext(); }
                    catch (Exception e)
                    {
                        Debug.LogException(e, m_Owner);
                        Finish();
                        return;
                    }
                    if (m_Done) return;
                    if (!moved)
                    {
                        m_Stack.Pop();
                        if (m_Stack.Count == 0) { Finish(); return; }
                        continue;
                    }
                    if (SetWait(top.Current)) return;
                }
            }
            finally { m_Running = false; }
        }

        // Returns true when the routine has to wait; false to go on at once.
        bool SetWait(object y)
        {
            m_WaitFrame = Time.frameCount;
            m_Custom = null;
            m_Async = null;
            switch (y)
            {
                case null: m_Wait = Wait.NextFrame; return true;
                case WaitForSeconds ws: m_Wait = Wait.Seconds; m_ResumeTime = Time.timeAsDouble + ws.m_Seconds; return true;
                case WaitForEndOfFrame _: m_Wait = PlayerLoop.IsInEndOfFrame ? Wait.NextFrame : Wait.EndOfFrame; return true;
                case WaitForFixedUpdate _: m_Wait = Wait.FixedUpdate; return true;
                case CustomYieldInstruction c:
                    if (!c.keepWaiting) return false;
                    m_Wait = Wait.Custom; m_Custom = c; return true;
                case AsyncOperation op:
                    m_Wait = Wait.Async; m_Async = op; return true;
                case Coroutine co:
                    if (co.m_Done) return false;
                    m_Wait = Wait.Routine; co.m_Waiters.Add(this); return true;
                case IEnumerator nested:
                    m_Stack.Push(nested); return false;
                default: m_Wait = Wait.NextFrame; return true;
            }
        }

        void Finish()
        {
            if (m_Done) return;
            m_Done = true;
            m_Owner?.m_Coroutines.Remove(this);
            var waiters = m_Waiters.ToArray();
            m_Waiters.Clear();
            foreach (var w in waiters)
                if (!w.m_Done && w.m_Wait == Wait.Routine) { w.m_Wait = Wait.None; w.Step(); }
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Owner?.m_Coroutines.Remove(this);
            m_Waiters.Clear();
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_IsDone;
        float m_Progress;
        Action<AsyncOperation> m_Completed;
        bool m_CompletedSent;

        public bool isDone => m_IsDone;

        internal void SetProgress(float value) { m_Progress = value; }

        // Marks the operation done (any thread); the completed event is raised on the main thread.
        internal void MarkDone()
        {
            if (m_IsDone) return;
            m_Progress = 1f;
            m_IsDone = true;
            PlayerLoop.Post(SendCompleted);
        }

        void SendCompleted()
        {
            Action<AsyncOperation> handlers;
            lock (this) { handlers = m_Completed; m_Completed = null; m_CompletedSent = true; }
            try { handlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
