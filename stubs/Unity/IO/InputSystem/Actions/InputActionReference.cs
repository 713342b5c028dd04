// Stand-in for UnityEngine.InputSystem.InputActionReference: an asset that points at one action of an InputActionAsset.
using System;

namespace UnityEngine.InputSystem
{
    public class InputActionReference : ScriptableObject
    {
        InputActionAsset m_Asset;
        Guid m_ActionId;
        InputAction m_Action;

        public InputAction action
        {
            get
            {
                if (m_Action == null && m_Asset != null) m_Action = m_Asset.FindAction(m_ActionId);
                return m_Action;
            }
        }

        public void Set(InputAction action)
        {
            if (action == null) { m_Asset = null; m_ActionId = default; m_Action = null; return; }
            m_Action = action;
            m_Asset = action.actionMap?.asset;
            m_ActionId = action.id;
            name = action.actionMap != null ? action.actionMap.name + "/" + action.name : action.name;
        }

        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }

        public override string ToString() => m_Asset != null && action != null ? m_Asset.name + ":" + action : base.ToString();
    }
}
