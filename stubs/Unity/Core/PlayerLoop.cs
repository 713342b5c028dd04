// Stand-in for Unity's player loop: the frame loop that host/ drives (Start, Update, coroutines, Invoke, LateUpdate, OnGUI, destruction, quit).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static Thread s_MainThread;
        static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<MonoBehaviour> s_Invokers = new List<MonoBehaviour>();
        static readonly List<Object> s_DestroyQueue = new List<Object>();
        static readonly List<KeyValuePair<double, Object>> s_TimedDestroy = new List<KeyValuePair<double, Object>>();
        static readonly Stopwatch s_FrameClock = new Stopwatch();
        static MainThreadContext s_Context;
        static bool s_QuitRequested;
        static bool s_InFrame;

        public static bool IsInEndOfFrame { get; private set; }
        public static bool HasQuit { get; private set; }
        public static bool IsRunning { get; private set; }
        public static int ExitCode { get; private set; }

        public static bool IsMainThread => s_MainThread == null || Thread.CurrentThread == s_MainThread;

        // Makes the calling thread the main thread, with the engine's synchronization context: async continuations posted to
        // it run during the frame, as with Unity's.
        public static void Initialize()
        {
            s_MainThread = Thread.CurrentThread;
            s_Context ??= new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        // The first thread that makes an engine object counts as the main thread until the frame loop starts.
        internal static void EnsureMainThread()
        {
            if (s_MainThread == null) s_MainThread = Thread.CurrentThread;
        }

        // Runs an action on the main thread during the next frame (at once if called there outside a frame is not needed).
        public static void Post(Action action)
        {
            if (action != null) s_Posted.Enqueue(action);
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => s_Posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                s_Posted.Enqueue(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        internal static void RegisterCoroutine(Coroutine co) { if (!co.m_Done) s_Coroutines.Add(co); }
        internal static void RegisterInvoker(MonoBehaviour mb) { if (!s_Invokers.Contains(mb)) s_Invokers.Add(mb); }
        internal static void QueueDestroy(Object obj)
        {
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            lock (s_DestroyQueue) s_DestroyQueue.Add(obj);
        }
        internal static void ScheduleDestroy(Object obj, double time) { lock (s_TimedDestroy) s_TimedDestroy.Add(new KeyValuePair<double, Object>(time, obj)); }

        internal static void RequestQuit(int exitCode)
        {
            ExitCode = exitCode;
            s_QuitRequested = true;
            if (!s_InFrame && !IsRunning) FinishQuitIfRequested();
        }

        // Makes a prefab as a project asset would be: outside the scene, its scripts get no messages and Find* does not
        // see it; Instantiate makes live copies of it.
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.m_IsAsset = true;
            if (components != null) foreach (var t in components) go.AddComponent(t);
            return go;
        }

        // Asks the program to quit as a closing window would (Application.wantsToQuit may refuse).
        public static void Quit() => RequestQuit(0);

        static void RunPosted()
        {
            int n = s_Posted.Count;
            while (n-- > 0 && s_Posted.TryDequeue(out var a))
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void AdvanceTime()
        {
            if (!s_FrameClock.IsRunning) { s_FrameClock.Start(); Time.s_UnscaledDeltaTime = Time.fixedDeltaTime; }
            else
            {
                float real = (float)s_FrameClock.Elapsed.TotalSeconds;
                s_FrameClock.Restart();
                if (Time.captureFramerate > 0) real = 1f / Time.captureFramerate;
                Time.s_UnscaledDeltaTime = real;
            }
            Time.s_FrameCount++;
            float unscaled = Time.s_UnscaledDeltaTime;
            Time.s_UnscaledTime += unscaled;
            float dt = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_DeltaTime = dt;
            Time.s_Time += dt;
            Time.s_SmoothDeltaTime = Time.s_SmoothDeltaTime == 0 ? dt : Time.s_SmoothDeltaTime * 0.8f + dt * 0.2f;
        }

        // One frame of the engine.
        public static void RunFrame()
        {
            if (HasQuit) return;
            if (s_MainThread != Thread.CurrentThread || s_Context == null) Initialize();
            s_InFrame = true;
            try
            {
                AdvanceTime();
                Input.NewFrame();
                var scripts = LifeCycle.ScriptsSnapshot();

                // Start (scripts that are enabled and have not started yet)
                foreach (var c in scripts)
                {
                    if (!Runs(c) || c.m_Started) continue;
                    c.m_Started = true;
                    LifeCycle.Call(c, ScriptMessages.Get(c.GetType()).Start);
                }

                // FixedUpdate steps for the time that has passed
                int steps = 0;
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time && steps < 10)
                {
                    steps++;
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_FixedUnscaledTime += Time.fixedUnscaledDeltaTime;
                    Time.s_InFixedStep = true;
                    try
                    {
                        foreach (var c in scripts)
                            if (Runs(c) && c.m_Started) LifeCycle.Call(c, ScriptMessages.Get(c.GetType()).FixedUpdate);
                        Physics2D.AutoSimulate(SimulationMode2D.FixedUpdate, Time.fixedDeltaTime);
                        ResumeCoroutines(Coroutine.Wait.FixedUpdate);
                    }
                    finally { Time.s_InFixedStep = false; }
                }
                if (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time) Time.s_FixedTime = Time.s_Time;

                // Update
                foreach (var c in scripts)
                    if (Runs(c) && c.m_Started) LifeCycle.Call(c, ScriptMessages.Get(c.GetType()).Update);

                Physics2D.AutoSimulate(SimulationMode2D.Update, Time.deltaTime);

                // async continuations and work handed to the main thread
                RunPosted();

                // coroutines (yield null, WaitForSeconds, WaitUntil/While, AsyncOperation...)
                ResumeCoroutines(Coroutine.Wait.NextFrame);

                // Invoke / InvokeRepeating
                double now = Time.timeAsDouble;
                foreach (var mb in s_Invokers.ToArray())
                    if (!mb.RunDueInvokes(now)) s_Invokers.Remove(mb);

                // LateUpdate
                foreach (var c in scripts)
                    if (Runs(c) && c.m_Started) LifeCycle.Call(c, ScriptMessages.Get(c.GetType()).LateUpdate);

                // OnGUI (one repaint event a frame)
                foreach (var c in scripts)
                    if (Runs(c) && c.m_Started) LifeCycle.Call(c, ScriptMessages.Get(c.GetType()).OnGUI);

                // end of frame
                IsInEndOfFrame = true;
                try { ResumeCoroutines(Coroutine.Wait.EndOfFrame); }
                finally { IsInEndOfFrame = false; }

                ProcessDestroy();
                Unity.Profiling.ProfilerCounters.EndFrame();
                PlayerPrefs.SaveIfChanged();
            }
            finally { s_InFrame = false; }
            FinishQuitIfRequested();
        }

        static bool Runs(Component c) => !c.m_Destroyed && c.m_EnabledCalled && c.m_GameObject != null;

        static void ResumeCoroutines(Coroutine.Wait phase)
        {
            if (s_Coroutines.Count == 0) return;
            var snapshot = s_Coroutines.ToArray();
            foreach (var co in snapshot)
                if (co.IsReady(phase)) co.Step();
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        static void ProcessDestroy()
        {
            double now = Time.timeAsDouble;
            lock (s_TimedDestroy)
            {
                for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
                    if (s_TimedDestroy[i].Key <= now) { QueueDestroy(s_TimedDestroy[i].Value); s_TimedDestroy.RemoveAt(i); }
            }
            for (int guard = 0; guard < 100; guard++)
            {
                Object[] batch;
                lock (s_DestroyQueue)
                {
                    if (s_DestroyQueue.Count == 0) break;
                    batch = s_DestroyQueue.ToArray();
                    s_DestroyQueue.Clear();
                }
                foreach (var o in batch) LifeCycle.DestroyNow(o);
            }
        }

        static void FinishQuitIfRequested()
        {
            if (!s_QuitRequested || HasQuit) return;
            s_QuitRequested = false;
            if (!Application.AskWantsToQuit()) return;
            HasQuit = true;
            if (s_MainThread == null) Initialize();
            LifeCycle.ApplicationQuit();
            RunPosted();
            PlayerPrefs.Save();
        }

        // Calls the static [RuntimeInitializeOnLoadMethod] methods of the loaded assemblies for one load stage, as the engine
        // does at start-up (SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad, then AfterSceneLoad).
        public static void RuntimeInitialize(RuntimeInitializeLoadType loadType)
        {
            if (s_MainThread == null) Initialize();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                if (asm != typeof(Object).Assembly && Array.FindIndex(asm.GetReferencedAssemblies(), n => n.Name == "UnityEngine") < 0) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                {
                    System.Reflection.MethodInfo[] methods;
                    try { methods = t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly); }
                    catch (Exception) { continue; }
                    foreach (var m in methods)
                    {
                        if (m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        foreach (var a in m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                        {
                            if (((RuntimeInitializeOnLoadMethodAttribute)a).loadType != loadType) continue;
                            try { m.Invoke(null, null); }
                            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                        }
                    }
                }
            }
        }

        // Runs frames until the program quits or keepGoing returns false: with QualitySettings.vSyncCount set, at a 60 Hz
        // display's rate divided by it (as Unity ignores targetFrameRate then); otherwise at Application.targetFrameRate,
        // and at 60 Hz when that is -1.
        public static void Run(Func<bool> keepGoing = null)
        {
            Initialize();
            IsRunning = true;
            try
            {
                var clock = Stopwatch.StartNew();
                while (!HasQuit && (keepGoing == null || keepGoing()))
                {
                    double start = clock.Elapsed.TotalSeconds;
                    RunFrame();
                    int vsync = QualitySettings.vSyncCount, fps = Application.targetFrameRate;
                    double frame = vsync > 0 ? vsync / 60.0 : 1.0 / (fps > 0 ? fps : 60);
                    double left = frame - (clock.Elapsed.TotalSeconds - start);
                    if (left > 0.0005) Thread.Sleep(TimeSpan.FromSeconds(left));
                }
            }
            finally { IsRunning = false; }
        }
    }
}
