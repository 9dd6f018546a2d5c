/*
 * Memo caches keyed by two or three keys, stored as nested dictionaries with one level per key.
 * getValue walks the levels in turn and creates missing inner dictionaries. On a miss it calls the
 * value calculator and stores the result, so later calls with the same keys return it without
 * calling again. The three-key version locks the instance around all access; the two-key version
 * has no lock.
 */
using System.Collections.Generic;

namespace SolnoLor.Common.Collections {
    /// <summary>
    /// No constructor takes the calculator, so ValueCalculator must be set before the first miss;
    /// invoking an unset delegate throws NullReferenceException.
    /// </summary>
    public class CascadedDictionary<TKey1, TKey2, TValue> {

        public delegate TValue TValueCalculator(TKey1 key1, TKey2 key2);

        private System.Collections.Generic.Dictionary<TKey1, Dictionary<TKey2, TValue>> dict = new System.Collections.Generic.Dictionary<TKey1, Dictionary<TKey2, TValue>>();

        private TValueCalculator valueCalculator;

        /// <summary>
        /// Write-only; a new calculator affects only later misses, not values already cached.
        /// </summary>
        public TValueCalculator ValueCalculator {
            set { valueCalculator = value; }
        }

        public TValue getValue(TKey1 key1, TKey2 key2) {
            Dictionary<TKey2, TValue> d2;

            if (!dict.ContainsKey(key1)) {
                d2 = new Dictionary<TKey2, TValue>();
                dict.Add(key1, d2);

                // Whatever the calculator returns, including null or a default value, is cached
                // and returned from then on.
                TValue v = valueCalculator(key1, key2);

                d2.Add(key2, v);
                return v;

            } else {
                d2 = dict[key1];
                if (!d2.ContainsKey(key2)) {
                    TValue v = valueCalculator(key1, key2);

                    d2.Add(key2, v);
                    return v;
                } else {
                    TValue v = d2[key2];
                    return v;
                }
            }
        }

    }

    public class CascadedDictionary<TKey1, TKey2, TKey3, TValue> {
        public delegate TValue TValueCalculator(TKey1 key1, TKey2 key2, TKey3 key3);
        private Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, TValue>>> dict = new Dictionary<TKey1, Dictionary<TKey2, Dictionary<TKey3, TValue>>>();
        private TValueCalculator valueCalculator;

        public CascadedDictionary(TValueCalculator valueCalculator) {
            this.valueCalculator = valueCalculator;
        }

        public TValueCalculator ValueCalculator {
            set { valueCalculator = value; }
        }

        /// <summary>
        /// Builds a new list under the lock, so later cache changes do not alter it; the order
        /// follows dictionary enumeration of the nested levels.
        /// </summary>
        public List<TValue> Values {
            get {
                List<TValue> values = new List<TValue>();

                lock (this) {
                    foreach (var random_Dictionary in dict.Values) {
                        foreach (var radix_duration_dict in random_Dictionary.Values) {
                            foreach (TValue fullDur in radix_duration_dict.Values) {
                                values.Add(fullDur);
                            }
                        }

                    }
                }

                return values;
            }
        }

        public void clear() {
            lock (this) dict.Clear();
        }

        /// <summary>
        /// The whole lookup, calculator call included, runs inside the lock. A second thread asking
        /// for the same keys waits and then finds the stored value instead of recomputing, but a
        /// slow calculator blocks every other call on this instance.
        /// </summary>
        public TValue getValue(TKey1 key1, TKey2 key2, TKey3 key3) {
            lock (this) {

                if (!dict.ContainsKey(key1)) {
                    var radix_duration_dict = new Dictionary<TKey2, Dictionary<TKey3, TValue>>();
                    dict.Add(key1, radix_duration_dict);

                    var divNum_divDenom_dict = new Dictionary<TKey3, TValue>();
                    radix_duration_dict.Add(key2, divNum_divDenom_dict);

                    // If the calculator throws, the inner dictionaries added just before stay
                    // empty, and the next call for these keys reaches the missing-key3 branch and
                    // calls the calculator again.
                    TValue v = valueCalculator(key1, key2, key3);

                    divNum_divDenom_dict.Add(key3, v);
                    return v;
                } else {
                    var radix_duration_dict = dict[key1];
                    if (!radix_duration_dict.ContainsKey(key2)) {
                        var divNum_divDenom_dict = new Dictionary<TKey3, TValue>();
                        radix_duration_dict.Add(key2, divNum_divDenom_dict);

                        TValue v = valueCalculator(key1, key2, key3);

                        divNum_divDenom_dict.Add(key3, v);
                        return v;
                    } else {
                        var divNum_divDenom_dict = radix_duration_dict[key2];
                        if (!divNum_divDenom_dict.ContainsKey(key3)) {
                            TValue v = valueCalculator(key1, key2, key3);
                            divNum_divDenom_dict.Add(key3, v);
                            return v;
                        } else {
                            TValue v = divNum_divDenom_dict[key3];
                            return v;
                        }
                    }
                }
            }
        }

    }
}
