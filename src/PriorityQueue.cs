/*
 * Generic priority queue stored as a binary heap in a list of element/priority pairs, with the
 * root at index 0. Enqueue appends and sifts up; Dequeue takes the root, moves the last entry into
 * its place and sifts down; Peek reads the root without removing it.
 */
using System;
using System.Collections.Generic;

public partial class PriorityQueue<TElement, TPriority> where TPriority : IComparable<TPriority>
{
    private List<(TElement item, TPriority priority)> heap = new List<(TElement item, TPriority priority)>();

    public int Count => heap.Count;

    public void Enqueue(TElement element, TPriority priority)
    {
        heap.Add((element, priority));
        HeapifyUp(heap.Count - 1);
    }

    public void EmptyQueue()
    {
        heap.Clear();
    }

    public TElement Dequeue()
    {
        if (heap.Count == 0)
        {
            throw new InvalidOperationException("The priority queue is empty.");
        }

        TElement rootElement = heap[0].item;
        // Moving the last entry to the root keeps the list contiguous. With a single entry the
        // list simply empties and no sift runs.
        heap[0] = heap[heap.Count - 1];
        heap.RemoveAt(heap.Count - 1);

        if (heap.Count > 0)
        {
            HeapifyDown(0);
        }

        return rootElement;
    }

    public TElement Peek()
    {
        if (heap.Count == 0)
        {
            throw new InvalidOperationException("The priority queue is empty.");
        }

        return heap[0].item;
    }

    /// <summary>
    /// Finds the first match by linear search. A priority that compares lower than the old one
    /// sifts up; otherwise it sifts down.
    /// </summary>
    public void ChangePriority(Func<TElement, bool> predicate, TPriority newPriority)
    {
        int index = heap.FindIndex(x => predicate(x.item));
        if (index == -1)
        {
            throw new InvalidOperationException("Element not found in the priority queue.");
        }

        TPriority oldPriority = heap[index].priority;
        heap[index] = (heap[index].item, newPriority);

        if (newPriority.CompareTo(oldPriority) < 0)
        {
            HeapifyUp(index);
        }
        else
        {
            HeapifyDown(index);
        }
    }

    public bool Exists(Func<TElement, bool> predicate)
    {
        return heap.Exists(x => predicate(x.item));
    }

    /// <summary>
    /// Usable only when TElement is string; for any other type it throws before searching.
    /// </summary>
    public bool Exists(string element)
    {
        if (typeof(TElement) != typeof(string))
        {
            throw new InvalidOperationException("This method can only be used with a priority queue of strings.");
        }
        return heap.Exists(x => x.item.Equals(element));
    }

    private void Swap(int i, int j)
    {
        var temp = heap[i];
        heap[i] = heap[j];
        heap[j] = temp;
    }
}
