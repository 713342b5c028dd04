// Stand-in for UnityEngine.UIElements (src only imports the namespace): a visual element tree with named elements and text labels.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> m_Children = new List<VisualElement>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public bool visible { get; set; } = true;
        public int childCount => m_Children.Count;
        public IEnumerable<VisualElement> Children() => m_Children;
        public VisualElement this[int index] => m_Children[index];

        public void Add(VisualElement child)
        {
            if (child == null) return;
            child.parent?.Remove(child);
            m_Children.Add(child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (child != null && m_Children.Remove(child)) child.parent = null;
        }

        public void Clear()
        {
            foreach (var c in m_Children) c.parent = null;
            m_Children.Clear();
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }
}
