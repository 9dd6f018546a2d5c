/*
 * Keeps float values in ascending order in a linked list, so callers can insert, remove and read
 * them by rank. Every operation walks the list from the head. AddSortedAscending and
 * RemoveAndAddSortedAscending preserve the order, and Get and GetAveraged read values by position.
 * The List field is public, so writing to it outside these methods can break the ordering they
 * rely on.
 */
namespace SolnoLor.Common.Collections
{
    using System.Collections.Generic;

    public class SortedBuffer
    {
        public LinkedList<float> List = new LinkedList<float>();

        public SortedBuffer()
        {
        }

        /// <summary>
        /// Inserts before the first strictly larger value, so a duplicate lands after the equal
        /// values already there; when no value is larger, the new one is appended. Example: adding
        /// 2 to 1,2,3 gives 1,2,2,3, with the new 2 in third place.
        /// </summary>
        public void AddSortedAscending(float valueToAdd)
        {
            if (this.List.First == null)
            {
                this.List.AddFirst(valueToAdd);
            }
            else
            {
                var node = this.List.First;
                do
                {
                    if (node.Value > valueToAdd)
                    {
                        this.List.AddBefore(node, valueToAdd);
                        return;
                    }

                    node = node.Next;
                }
                while (node != null);

                this.List.AddLast(valueToAdd);
            }
        }

        /// <summary>
        /// Removes only the first node equal to the value and leaves the list unchanged if none
        /// matches. The loop reads First before testing for null, so the list must hold at least
        /// one node.
        /// </summary>
        public void Remove(float valueToRemove)
        {
            var node = this.List.First;
            do
            {
                if (node.Value == valueToRemove)
                {
                    this.List.Remove(node);
                    break;
                }

                node = node.Next;
            }
            while (node != null);
        }

        /// <summary>
        /// Does the removal and the sorted insertion in one walk. Each flag clears when its task is
        /// done, and the method returns as soon as both are done.
        /// </summary>
        public void RemoveAndAddSortedAscending(float valueToRemove, float valueToAdd)
        {
            var node = this.List.First;
            bool addItem = true;
            bool removeItem = true;
            do
            {
                if (addItem && node.Value > valueToAdd)
                {
                    this.List.AddBefore(node, valueToAdd);
                    addItem = false;

                    if (!removeItem)
                    {
                        return;
                    }
                }

                if (removeItem && node.Value == valueToRemove)
                {
                    // Advances before unlinking so the walk continues from the successor, which is
                    // then tested for insertion on the next pass.
                    var delNode = node;
                    node = node.Next;
                    this.List.Remove(delNode);
                    removeItem = false;
                    if (!addItem)
                    {
                        return;
                    }
                }
                else
                {
                    node = node.Next;
                }
            }
            while (node != null);

            if (addItem)
            {
                this.List.AddLast(valueToAdd);
            }
        }

        /// <summary>
        /// Walks index steps from the head. An index of zero or less yields the first value, and an
        /// index past the end yields the last. The list must not be empty.
        /// </summary>
        public float Get(int index)
        {
            var count = 0;
            var node = this.List.First;
            do
            {
                if (count >= index)
                {
                    return node.Value;
                }

                count++;

                node = node.Next;
            }
            while (node != null);

            return this.List.Last.Value;
        }

        /// <summary>
        /// Sums node values from startIndex on, stops once the position passes endIndex, and
        /// divides by how many values were summed; when none were summed, the division is a float 0
        /// by 0.
        /// </summary>
        public float GetAveraged(int startIndex, int endIndex)
        {
            var count = 0;
            var summedCount = 0;
            var node = this.List.First;
            float sum = 0;

            while (node != null)
            {
                if (count >= startIndex)
                {
                    sum += node.Value;
                    summedCount++;
                }

                if (count > endIndex)
                {
                    break;
                }

                count++;

                node = node.Next;
            }

            return sum / summedCount;
        }
    }
}
