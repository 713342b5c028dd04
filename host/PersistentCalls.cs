// The scene's persistent event wiring (what Unity serializes as a UnityEvent's persistent calls and a PlayerInput's action events, and
// what the scene's listener scripts hear of event assets).
// It sits first on a root or prefab root, so its Awake wires the events of that hierarchy (and of every clone of it) before the
// other scripts there wake.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Host
{
    public class PersistentCalls : MonoBehaviour
    {
        [Serializable]
        public class Call
        {
            public UnityEngine.Object source;
            public string member;
            public UnityEngine.Object target;
            public string method;
            public string argument;
        }

        [Serializable]
        public class InputEvents
        {
            public PlayerInput input;
            public InputActionAsset actions;
            public UnityEngine.Object target;
        }

        [Serializable]
        public class AnimationEvent
        {
            public Animator animator;
            public string state;
            public UnityEngine.Object target;
            public string method;
            [NonSerialized] public float played;
        }

        public List<Call> calls = new List<Call>();
        public List<InputEvents> inputs = new List<InputEvents>();
        public List<AnimationEvent> animationEvents = new List<AnimationEvent>();

        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private void Awake()
        {
            foreach (var c in calls)
            {
                try { Bind(c.source, c.member, c.target, c.method, c.argument); }
                catch (Exception e) { Debug.LogWarning($"[host] cannot wire {c.source?.name}.{c.member} to {c.target?.GetType().Name}.{c.method}: {e.Message}"); }
            }
            foreach (var i in inputs)
            {
                if (i.input == null || i.actions == null) continue;
                if (i.input.actions != i.actions) i.input.actions = i.actions;
                var events = new List<PlayerInput.ActionEvent>();
                foreach (var action in i.actions)
                {
                    var ev = new PlayerInput.ActionEvent(action);
                    var mi = i.target == null ? null : i.target.GetType().GetMethod("On" + action.name.Replace(" ", ""), Members, null, new[] { typeof(InputAction.CallbackContext) }, null);
                    if (mi != null) ev.AddListener((UnityAction<InputAction.CallbackContext>)Delegate.CreateDelegate(typeof(UnityAction<InputAction.CallbackContext>), i.target, mi));
                    events.Add(ev);
                }
                i.input.actionEvents = events.ToArray();
            }
        }

        // The animators of the animation events play on (the engine advances them), and each event's method is called once its state
        // has played through.
        private void Update()
        {
            foreach (var e in animationEvents)
            {
                if (e.animator == null || e.target == null) continue;
                e.animator.Update(Time.deltaTime);
                var info = e.animator.GetCurrentAnimatorStateInfo(0);
                float before = e.played;
                e.played = info.IsName(e.state) ? info.normalizedTime : 0f;
                if (before < 1f && e.played >= 1f)
                    e.target.GetType().GetMethod(e.method, Members, null, Type.EmptyTypes, null)?.Invoke(e.target, null);
            }
        }

        // The event named member (a UnityEvent field or property, or an event asset's C# event, as a listener script of the scene would
        // hear it) of source gets a listener calling target.method; the method takes the event's arguments, or the one fixed argument,
        // or none.
        public static void Bind(UnityEngine.Object source, string member, UnityEngine.Object target, string method, string argument)
        {
            if (source == null || target == null) throw new ArgumentException("source or target missing");
            object ev = source.GetType().GetField(member, Members)?.GetValue(source) ?? source.GetType().GetProperty(member, Members)?.GetValue(source);
            var csEvent = ev is UnityEventBase ? null : source.GetType().GetEvent(member, Members);
            if (!(ev is UnityEventBase) && csEvent == null) throw new ArgumentException("no event named " + member);
            var add = ev?.GetType().GetMethod("AddListener");
            var actionType = csEvent?.EventHandlerType ?? add.GetParameters()[0].ParameterType;
            var eventArgs = Array.ConvertAll(actionType.GetMethod("Invoke").GetParameters(), p => p.ParameterType);

            MethodInfo exact = null, none = null, one = null;
            foreach (var mi in target.GetType().GetMethods(Members))
            {
                if (mi.Name != method || mi.ContainsGenericParameters) continue;
                var ps = mi.GetParameters();
                if (ps.Length == eventArgs.Length && Array.TrueForAll(ps, p => p.ParameterType == eventArgs[p.Position])) exact = mi;
                else if (ps.Length == 0) none = mi;
                else if (ps.Length == 1 && !string.IsNullOrEmpty(argument)) one = mi;
            }
            Delegate d;
            if (exact != null && string.IsNullOrEmpty(argument)) d = Delegate.CreateDelegate(actionType, target, exact);
            else
            {
                var mi = one ?? none ?? exact ?? throw new ArgumentException("no method " + method + " to call");
                object[] args = mi.GetParameters().Length == 0 ? null : new[] { Convert(argument, mi.GetParameters()[0].ParameterType) };
                var relayType = eventArgs.Length switch
                {
                    0 => typeof(Relay),
                    1 => typeof(Relay<>).MakeGenericType(eventArgs),
                    2 => typeof(Relay<,>).MakeGenericType(eventArgs),
                    _ => throw new ArgumentException("events with more than two arguments are not wired"),
                };
                var relay = (RelayBase)Activator.CreateInstance(relayType);
                relay.target = target;
                relay.method = mi;
                relay.args = args;
                d = Delegate.CreateDelegate(actionType, relay, "Invoke");
            }
            if (csEvent != null) csEvent.AddEventHandler(source, d);
            else add.Invoke(ev, new object[] { d });
        }

        static object Convert(string value, Type type)
        {
            if (type == typeof(string)) return value;
            if (type.IsEnum) return Enum.Parse(type, value);
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        public abstract class RelayBase
        {
            public object target;
            public MethodInfo method;
            public object[] args;

            protected void Fire()
            {
                try { method.Invoke(target, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); }
            }
        }

        public sealed class Relay : RelayBase { public void Invoke() => Fire(); }
        public sealed class Relay<T0> : RelayBase { public void Invoke(T0 a) => Fire(); }
        public sealed class Relay<T0, T1> : RelayBase { public void Invoke(T0 a, T1 b) => Fire(); }
    }
}
