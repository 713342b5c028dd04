// Stand-in for UnityEngine.InputSystem.InputActionAsset: action maps read from the engine's .inputactions JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject, IInputActionCollection2
    {
        internal readonly List<InputActionMap> m_ActionMaps = new List<InputActionMap>();

        // "Map/Action", "Action" (first map that has it) or the action's id.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null) throw new ArgumentNullException(nameof(actionNameOrId));
            foreach (var map in m_ActionMaps)
            {
                var action = map.FindAction(actionNameOrId);
                if (action != null) return action;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this}'", nameof(actionNameOrId));
            return null;
        }

        public InputAction FindAction(Guid guid)
        {
            foreach (var map in m_ActionMaps)
            {
                var action = map.FindAction(guid);
                if (action != null) return action;
            }
            return null;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            if (nameOrId == null) throw new ArgumentNullException(nameof(nameOrId));
            bool isId = Guid.TryParse(nameOrId.Trim('{', '}'), out Guid id);
            foreach (var map in m_ActionMaps)
                if ((isId && map.id == id) || string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return map;
            if (throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{this}'", nameof(nameOrId));
            return null;
        }

        public void Enable()
        {
            foreach (var map in m_ActionMaps.ToArray()) map.Enable();
        }

        public void Disable()
        {
            foreach (var map in m_ActionMaps.ToArray()) map.Disable();
        }

        public IEnumerator<InputAction> GetEnumerator()
        {
            foreach (var map in m_ActionMaps)
                foreach (var action in map.m_Actions)
                    yield return action;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.IsNullOrEmpty(name) ? "<Unnamed Action Asset>" : name;

        // ---- .inputactions JSON ----
        public static InputActionAsset FromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            Disable();
            foreach (var old in m_ActionMaps) old.m_Asset = null;
            m_ActionMaps.Clear();

            JObject root = JObject.Parse(json);
            if (root["name"] != null) name = (string)root["name"];
            foreach (JObject jmap in (root["maps"] as JArray) ?? new JArray())
            {
                var map = new InputActionMap((string)jmap["name"]) { m_Asset = this };
                if (Guid.TryParse((string)jmap["id"], out Guid mapId)) map.m_Id = mapId;
                foreach (JObject jaction in (jmap["actions"] as JArray) ?? new JArray())
                {
                    var type = InputActionType.Value;
                    Enum.TryParse((string)jaction["type"] ?? "Value", true, out type);
                    var action = new InputAction((string)jaction["name"], type, null, (string)jaction["interactions"],
                        (string)jaction["processors"], (string)jaction["expectedControlType"]);
                    if (Guid.TryParse((string)jaction["id"], out Guid actionId)) action.m_Id = actionId;
                    action.m_InitialStateCheck = (bool?)jaction["initialStateCheck"] ?? false;
                    action.m_ActionMap = map;
                    map.m_Actions.Add(action);
                }
                InputAction lastCompositeOwner = null;
                foreach (JObject jbinding in (jmap["bindings"] as JArray) ?? new JArray())
                {
                    var binding = new InputBinding((string)jbinding["path"], (string)jbinding["action"], (string)jbinding["groups"],
                        (string)jbinding["processors"], (string)jbinding["interactions"], (string)jbinding["name"])
                    {
                        isComposite = (bool?)jbinding["isComposite"] ?? false,
                        isPartOfComposite = (bool?)jbinding["isPartOfComposite"] ?? false
                    };
                    if (Guid.TryParse((string)jbinding["id"], out Guid bindingId)) binding.id = bindingId;
                    InputAction owner = binding.isPartOfComposite && string.IsNullOrEmpty(binding.action)
                        ? lastCompositeOwner
                        : map.FindAction(binding.action ?? "");
                    if (owner == null) continue;
                    if (binding.isComposite) lastCompositeOwner = owner;
                    owner.AddBindingInternal(binding);
                }
                m_ActionMaps.Add(map);
            }
        }
    }
}
