// Stand-in for UnityEngine.InputSystem.InputBinding: a path an action listens to, with the override that rebinding puts over it.
using System;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public struct InputBinding : IEquatable<InputBinding>
    {
        string m_Id;

        public InputBinding(string path, string action = null, string groups = null, string processors = null,
            string interactions = null, string name = null)
        {
            this.path = path;
            this.action = action;
            this.groups = groups;
            this.processors = processors;
            this.interactions = interactions;
            this.name = name;
            m_Id = null;
            overridePath = null;
            overrideInteractions = null;
            overrideProcessors = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string overrideInteractions { get; set; }
        public string processors { get; set; }
        public string overrideProcessors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public Guid id
        {
            get => string.IsNullOrEmpty(m_Id) ? default : new Guid(m_Id);
            set => m_Id = value.ToString();
        }

        public string effectivePath => overridePath ?? path;
        public string effectiveInteractions => overrideInteractions ?? interactions;
        public string effectiveProcessors => overrideProcessors ?? processors;
        public bool hasOverrides => overridePath != null || overrideInteractions != null || overrideProcessors != null;

        public override string ToString()
        {
            string text = string.IsNullOrEmpty(action) ? effectivePath : action + ":" + effectivePath;
            return string.IsNullOrEmpty(groups) ? text : text + "[" + groups + "]";
        }

        public bool Equals(InputBinding other)
            => string.Equals(effectivePath, other.effectivePath, StringComparison.OrdinalIgnoreCase)
               && string.Equals(effectiveInteractions, other.effectiveInteractions, StringComparison.OrdinalIgnoreCase)
               && string.Equals(effectiveProcessors, other.effectiveProcessors, StringComparison.OrdinalIgnoreCase)
               && string.Equals(groups, other.groups, StringComparison.OrdinalIgnoreCase)
               && string.Equals(action, other.action, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is InputBinding other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(effectivePath?.ToLowerInvariant(), action?.ToLowerInvariant());
    }
}
