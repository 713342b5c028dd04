/*
 * Generic asset-held list of live items. Add ignores null and items already present, so each item
 * appears at most once.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class RuntimeSet<T> : ScriptableObject
{
    public List<T> Items = new List<T>();

    public void Add(T item)
    {
        if (item == null) return;
        
        if (!Items.Contains(item))
        {
            Items.Add(item);
        }
    }

    public void Remove(T item)
    {
        if (Items.Contains(item))
        {
            Items.Remove(item);
        }
    }
    
    public void Clear() => Items.Clear();
}
