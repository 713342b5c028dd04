// Stand-in for UnityEngine.InputSystem.InputActionMap and the action-collection interfaces: a named set of actions enabled together.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public interface IInputActionCollection : IEnumerable<InputAction>
    {
    }

    public interface IInputActionCollection2 : IInputActionCollection
    {
    }

    [Serializable]
    public sealed class InputActionMap : ICloneable, IInputActionCollection2, IDisposable
    {
        internal string m_Name;
        internal Guid m_Id;
        internal InputActionAsset m_Asset;
        internal readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap() : this(null) { }

        public InputActionMap(string name)
        {
            m_Name = name;
            m_Id = Guid.NewGuid();
        }

        public event Action<InputAction.CallbackContext> actionTriggered;

        public string name => m_Name;
        public Guid id => m_Id;
        public InputActionAsset asset => m_Asset;

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            string wanted = actionNameOrId;
            int slash = wanted.IndexOf('/');
            if (slash >= 0)
            {
                string mapName = wanted.Substring(0, slash);
                if (!string.Equals(mapName, m_Name, StringComparison.OrdinalIgnoreCase)) wanted = null;
                else wanted = wanted.Substring(slash + 1);
            }
            InputAction found = null;
            if (wanted != null)
            {
                bool isId = Guid.TryParse(wanted.Trim('{', '}'), out Guid id);
                foreach (var a in m_Actions)
                    if ((isId && a.id == id) || string.Equals(a.name, wanted, StringComparison.OrdinalIgnoreCase)) { found = a; break; }
            }
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return found;
        }

        public InputAction FindAction(Guid id) => m_Actions.Find(a => a.id == id);

        public void Enable()
        {
            foreach (var a in m_Actions.ToArray()) a.Enable();
        }

        public void Disable()
        {
            foreach (var a in m_Actions.ToArray()) a.Disable();
        }

        public InputActionMap Clone()
        {
            var clone = new InputActionMap(m_Name) { m_Id = m_Id };
            foreach (var a in m_Actions)
            {
                var c = a.Clone();
                c.m_Id = a.m_Id;
                c.m_ActionMap = clone;
                clone.m_Actions.Add(c);
            }
            return clone;
        }

        object ICloneable.Clone() => Clone();

        public void Dispose() => Disable();

        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => m_Asset != null ? $"{m_Asset.name}:{m_Name}" : string.IsNullOrEmpty(m_Name) ? "<Unnamed Action Map>" : m_Name;

        internal void RaiseActionTriggered(InputAction.CallbackContext context)
        {
            InputAction.InvokeSafely(actionTriggered, context);
        }
    }
}
