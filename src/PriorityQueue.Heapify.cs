public partial class PriorityQueue<TElement, TPriority>
{
    /// <summary>
    /// Moves the entry at index toward the root while its priority is smaller than its parent's.
    /// </summary>
    private void HeapifyUp(int index)
    {
        while (index > 0)
        {
            int parent = (index - 1) / 2;
            if (heap[index].priority.CompareTo(heap[parent].priority) >= 0)
            {
                break;
            }

            Swap(index, parent);
            index = parent;
        }
    }

    /// <summary>
    /// Moves the entry at index away from the root while a child has a smaller priority, always
    /// swapping with the smaller child.
    /// </summary>
    private void HeapifyDown(int index)
    {
        while (true)
        {
            int left = 2 * index + 1;
            int right = left + 1;
            int smallest = index;

            if (left < heap.Count && heap[left].priority.CompareTo(heap[smallest].priority) < 0)
            {
                smallest = left;
            }
            if (right < heap.Count && heap[right].priority.CompareTo(heap[smallest].priority) < 0)
            {
                smallest = right;
            }
            if (smallest == index)
            {
                break;
            }

            Swap(index, smallest);
            index = smallest;
        }
    }
}
