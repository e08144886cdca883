using System.Collections.Generic;

namespace BlockSlider.Algorithms
{
    /// <summary>
    /// Binary heap priority queue: Pop returns the smallest item according to the comparer.
    /// </summary>
    public class PriorityQueueB<T>
    {
        // The heap, smallest item at index 0.
        private List<T> innerList = new List<T>();
        private IComparer<T> comparer;

        // Largest open list the path finder will work with, in line with PathFinderRoute.SearchLimit.
        private static int maxQueueSize = 2250;

        /// <summary>
        /// Get the largest number of items the path finder lets the queue hold.
        /// </summary>
        public static int MaxQueueSize
        {
            get { return maxQueueSize; }
        }

        public PriorityQueueB(IComparer<T> comparer)
        {
            this.comparer = comparer;
        }

        /// <summary>
        /// Get the number of items in the queue.
        /// </summary>
        public int Count
        {
            get { return innerList.Count; }
        }

        /// <summary>
        /// Get an item by its place in the heap (not in priority order).
        /// </summary>
        public T this[int index]
        {
            // Index order is heap order; only index 0 is known to hold the smallest item.
            get { return innerList[index]; }
        }

        /// <summary>
        /// Add an item to the queue.
        /// </summary>
        /// <returns>The index the item ended up at.</returns>
        public int Push(T item)
        {
            int p = innerList.Count;
            innerList.Add(item);
            while (p > 0)
            {
                // Children of index i sit at 2i+1 and 2i+2, so the parent of p is (p-1)/2; for p =
                // 5 or 6 it is 2.
                int parent = (p - 1) / 2;
                // Stopping on equal keeps ties where they land, so items with equal keys come out
                // in no fixed order.
                if (comparer.Compare(innerList[p], innerList[parent]) >= 0)
                {
                    break;
                }
                Swap(p, parent);
                p = parent;
            }
            return p;
        }

        /// <summary>
        /// Remove and return the smallest item.
        /// </summary>
        public T Pop()
        {
            // Callers must check Count first: on an empty queue innerList[0] throws.
            T result = innerList[0];
            int last = innerList.Count - 1;
            // With one item, last is 0, so the root is overwritten by itself and then removed,
            // leaving an empty list; the loop below then stops at once.
            innerList[0] = innerList[last];
            innerList.RemoveAt(last);

            int p = 0;
            while (true)
            {
                int smallest = p;
                int left = 2 * p + 1;
                int right = left + 1;
                if (left < innerList.Count && comparer.Compare(innerList[left], innerList[smallest]) < 0)
                {
                    smallest = left;
                }
                if (right < innerList.Count && comparer.Compare(innerList[right], innerList[smallest]) < 0)
                {
                    smallest = right;
                }
                if (smallest == p)
                {
                    break;
                }
                Swap(p, smallest);
                p = smallest;
            }
            return result;
        }

        /// <summary>
        /// Empty the queue.
        /// </summary>
        public void Clear()
        {
            innerList.Clear();
        }

        private void Swap(int a, int b)
        {
            T temp = innerList[a];
            innerList[a] = innerList[b];
            innerList[b] = temp;
        }
    }
}
