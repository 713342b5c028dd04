// Stand-in for UnityEngine.InputSystem.InputControlList: a list of controls.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public struct InputControlList<TControl> : IList<TControl>, IReadOnlyList<TControl>, IDisposable where TControl : InputControl
    {
        List<TControl> m_List;

        public InputControlList(params TControl[] values) { m_List = new List<TControl>(values ?? Array.Empty<TControl>()); }

        List<TControl> List => m_List ??= new List<TControl>();

        public int Count => m_List?.Count ?? 0;
        public bool IsReadOnly => false;

        public TControl this[int index]
        {
            get
            {
                if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
                return m_List[index];
            }
            set => List[index] = value;
        }

        public void Add(TControl item) => List.Add(item);
        public bool Remove(TControl item) => m_List != null && m_List.Remove(item);
        public void RemoveAt(int index) => List.RemoveAt(index);
        public void Insert(int index, TControl item) => List.Insert(index, item);
        public int IndexOf(TControl item) => m_List?.IndexOf(item) ?? -1;
        public bool Contains(TControl item) => m_List != null && m_List.Contains(item);
        public void Clear() => m_List?.Clear();
        public void CopyTo(TControl[] array, int arrayIndex) => m_List?.CopyTo(array, arrayIndex);
        public TControl[] ToArray() => m_List?.ToArray() ?? Array.Empty<TControl>();
        public void Dispose() => m_List?.Clear();

        public IEnumerator<TControl> GetEnumerator() => ((IEnumerable<TControl>)List).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => $"({Count}) {{{string.Join(", ", ToArray() as object[])}}}";
    }
}
