/*
 * Scores every comparable against every object and keeps all scores in a rows-by-columns matrix.
 * Pairs that reach a threshold also go into two lookup tables, each list sorted best first.
 * compare must run before any other member, because it sets the arrays, the matrix and both
 * dictionaries, which are null until then. getMaxValue returns the highest cell, setRow and setCol
 * overwrite whole rows or columns, and getCopy duplicates only the matrix, so such overwrites on a
 * copy leave the original's scores intact.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Algorithms.Comparison
{
    public class MatrixComparison
    {

        /// <summary>
        /// comparables[i] is the item whose scores fill matrix row i.
        /// </summary>
        private IMatrixComparable[] comparables;
        /// <summary>
        /// objects[j] is the item scored in matrix column j.
        /// </summary>
        private object[] objects;
        /// <summary>
        /// matrix[i, j] holds comparables[i].compare(objects[j]), including scores below the
        /// threshold.
        /// </summary>
        private float[,] matrix;
        private int rows, cols;

        /// <summary>
        /// For each object, the comparables that scored at least the threshold against it, highest
        /// first; an object with no such match has no key.
        /// </summary>
        private Dictionary<object, List<CompObject<IMatrixComparable>>> objectMatches;
        /// <summary>
        /// For each comparable, the objects it scored at least the threshold against, highest
        /// first; a comparable with no such match has no key.
        /// </summary>
        private Dictionary<IMatrixComparable, List<CompObject<object>>> comparableMatches;

        public Dictionary<object, List<CompObject<IMatrixComparable>>> ObjectMatches
        {
            get
            {
                return objectMatches;
            }
        }

        public Dictionary<IMatrixComparable, List<CompObject<object>>> ComparableMatches
        {
            get
            {
                return comparableMatches;
            }
        }

        /// <summary>
        /// Returns null when obj had no match at or above the threshold, since TryGetValue leaves
        /// the list at its default.
        /// </summary>
        public List<CompObject<IMatrixComparable>> getObjMatchList(object obj)
        {
            objectMatches.TryGetValue(obj, out List<CompObject<IMatrixComparable>> list);
            return list;
        }

        public List<CompObject<object>> getCompMatchList(IMatrixComparable comp)
        {
            comparableMatches.TryGetValue(comp, out List<CompObject<object>> list);
            return list;
        }

        /// <summary>
        /// Checks only that both were in the arrays passed to compare, found with Equals; the score
        /// and the threshold play no part, so a pair below the threshold still counts.
        /// </summary>
        public bool matchExists(IMatrixComparable comp, object obj)
        {
            int row = this.indexOf(this.comparables, comp);
            int col = this.indexOf(this.objects, obj);

            if (row > -1 && col > -1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the stored score, or float.MinValue when either item is not found, so a real
        /// score of float.MinValue cannot be told apart from a miss.
        /// </summary>
        public float getValue(IMatrixComparable comp, object obj)
        {
            int row = this.indexOf(this.comparables, comp);
            int col = this.indexOf(this.objects, obj);

            if (row > -1 && col > -1)
            {
                return this.matrix[row, col];
            }
            return float.MinValue;
        }

        /// <summary>
        /// Scans row by row and keeps the first strictly greater cell, so ties go to the lowest row
        /// and then the lowest column. If the matrix is empty, or every cell is NaN or
        /// float.MinValue, row and col stay -1 and float.MinValue is returned.
        /// </summary>
        public float getMaxValue(out int row, out int col)
        {
            row = -1;
            col = -1;
            float result = float.MinValue;
            for (int i = 0; i < this.comparables.Length; i++)
            {
                for (int j = 0; j < this.objects.Length; j++)
                {
                    if (this.matrix[i,j] > result)
                    {
                        result = this.matrix[i,j];
                        row = i;
                        col = j;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Overwrites every cell of column col, which must lie in 0..cols-1; the match dictionaries
        /// are not updated.
        /// </summary>
        public void setCol(int col, float value)
        {
            for (int i = 0; i < rows; i++)
            {
                this.matrix[i, col] = value;
            }
        }

        /// <summary>
        /// Overwrites every cell of row row, which must lie in 0..rows-1; the match dictionaries
        /// are not updated.
        /// </summary>
        public void setRow(int row, float value)
        {
            for (int j = 0; j < cols; j++)
            {
                this.matrix[row, j] = value;
            }
        }

        /// <summary>
        /// Only the matrix is duplicated. The comparables, objects and both match dictionaries are
        /// the same instances in the original and the copy.
        /// </summary>
        public MatrixComparison getCopy()
        {
            MatrixComparison result = new MatrixComparison();
            result.comparables = this.comparables;
            result.objects = this.objects;
            result.rows = this.rows;
            result.cols = this.cols;
            result.objectMatches = this.objectMatches;
            result.comparableMatches = this.ComparableMatches;
            result.matrix = new float[this.rows, this.cols];
            // Array.Copy walks a multidimensional array in row-major order, and matrix.Length is
            // rows*cols, so the whole grid is copied.
            Array.Copy(this.matrix, result.matrix, this.matrix.Length);
            return result;
        }

        /// <summary>
        /// Discards all previous state and then scores every pair. With threshold 0.5, scores of
        /// 0.7 and 0.3 for one comparable against two objects both stay in the matrix, but the
        /// comparable's match list holds only the first object.
        /// </summary>
        public void compare(IMatrixComparable[] comparables, object[] objects, float threshold)
        {
            this.comparables = comparables;
            this.objects = objects;

            this.rows = comparables.Length;
            this.cols = objects.Length;

            matrix = new float[this.rows, this.cols];
            objectMatches = new Dictionary<object, List<CompObject<IMatrixComparable>>>();
            comparableMatches = new Dictionary<IMatrixComparable, List<CompObject<object>>>();

            for (int i = 0; i < comparables.Length; i++)
            {
                for (int j = 0; j < objects.Length; j++)
                {
                    matrix[i, j] = comparables[i].compare(objects[j]);
                    // A NaN score makes this test false, so it is added to the match lists.
                    if (matrix[i, j] < threshold)
                    {
                        continue;
                    }
                    // Lists are created on the first match, so an item becomes a key only once it
                    // matches. A comparable or object that appears twice in the input shares one
                    // list and collects entries from both positions.
                    if (!comparableMatches.TryGetValue(comparables[i], out List<CompObject<object>> compMatches))
                    {
                        compMatches = new List<CompObject<object>>();
                        comparableMatches.Add(comparables[i], compMatches);
                    }
                    if (!objectMatches.TryGetValue(objects[j], out List<CompObject<IMatrixComparable>> objMatches))
                    {
                        objMatches = new List<CompObject<IMatrixComparable>>();
                        objectMatches.Add(objects[j], objMatches);
                    }
                    compMatches.Add(new CompObject<object>(matrix[i, j], objects[j]));
                    objMatches.Add(new CompObject<IMatrixComparable>(matrix[i, j], comparables[i]));
                }
            }

            // Any element can act as the comparer, because CompObject.Compare orders only by
            // score, descending. List.Sort is not stable, so entries with equal scores may come
            // out in any order.
            foreach (List<CompObject<object>> list in comparableMatches.Values)
            {
                if(list.Count > 0)
                    list.Sort(list[0]);
            }
            foreach (List<CompObject<IMatrixComparable>> list in objectMatches.Values)
            {
                if (list.Count > 0)
                    list.Sort(list[0]);
            }
        }

        /// <summary>
        /// Linear search with Equals called on each element, so every element of arr must be
        /// non-null.
        /// </summary>
        private int indexOf(object[] arr, object find)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i].Equals(find))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
