using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SolnoLor.Common.Strings
{
    public static class StringExtensions
    {
        /// <summary>
        /// returns a transformed key string that can be used with TryDecode
        /// this method removes whitespaces from start and end, covers multiple white spaces with a single one,
        /// and lowers all characters if wanted 
        /// </summary>
        public static string AsKey(this string inputString, bool CaseSensitive = false, bool TrimTrailingPeriod = true)
        {
            // Null input throws here; only whitespace, repeated blanks, case and one trailing
            // period are normalised, so "  Violin   I. " becomes "violin i".
            var s = inputString.Trim();
            // Collapses any run of whitespace, including tabs and newlines, into a single space so
            // keys compare equal regardless of spacing.
            s = Regex.Replace(s, @"\s+", " ");
            if (!CaseSensitive)
            {
                s = s.ToLower();
            }
            if (TrimTrailingPeriod)
            {
                // Only one period at the very end is removed: "op. 2.." becomes "op. 2.".
                s = Regex.Replace(s, @"\.$", "");
            }
            return s;
        }


        /// <summary>
        /// returns a string that contains only exactly len chars
        /// if len is 0 the method returns string.Empty,
        /// if len smaller than 0 the output is left-aligned between the given number of spaces.
        /// if len bigger than 0 the output is right-aligned between the given number of spaces.
        /// if len is smaller than the given string, the string will be truncated at that length
        /// if the flag "flagIfClipped" is set, the last char of the returned string is '+' so that
        /// it is visible that characters are lost.
        /// </summary>
        public static string FixedLength(this string inputString, int len, bool flagIfClipped = false)
        {
            // A zero width yields an empty string even for non-empty input.
            if (len == 0)
            {
                return string.Empty;
            }
            // The sign of len only picks the alignment; the width is its absolute value.
            var numChars = Math.Abs(len);
            if (numChars < inputString.Length)
            {
                // With flagIfClipped the last kept character is replaced by '+', so "abcdef" at
                // width 4 gives "abc+".
                if (flagIfClipped)
                {
                    return inputString.Substring(0, (numChars - 1)) + "+";
                }
                else
                {
                    return inputString.Substring(0, (numChars));
                }
            }
            else if (len < 0)
            {
                // Negative len pads on the right, so the text is left-aligned.
                return inputString.PadRight(numChars);
            }
            else
            {
                return inputString.PadLeft(len);
            }
        }

        /// <summary>
        /// A null params array yields false; a null S matches only a null entry in L.
        /// </summary>
        public static bool In(this string S, params string[] L)
        {
            if (L == null) { return false; }
            return L.Contains(S);
        }


        /// <summary>
        /// searches for word in string str and returns true if word is contained.
        /// This function searches for whole words only and doesn't match substrings.
        /// </summary>
        /// <param name="str">string to be searched</param>
        /// <param name="word">word to be searched for in str</param>
        public static bool ContainsWord(this string str, string word)
        {
            if (string.IsNullOrWhiteSpace(word))
            {
                return false;
            }
            // The exact-equality check catches words that \b cannot bound, such as ones starting
            // or ending with punctuation.
            if (str.Equals(word))
            {
                return true;
            }
            if (Regex.IsMatch(str, @"\b" + Regex.Escape(word) + @"\b"))
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// tries to decode a string using a dictionary. The key string is looked up as a whole and,
        /// if wanted, searched for the dictionary keys as whole words (longest keys first).
        /// If any match is found, the value is returned in "ret"
        /// </summary>
        /// <param name="keyString">key that is used to find dictonary entry</param>
        /// <param name="ret">if dictonary entry is found, its value is returned here</param>
        /// <param name="AlsoTryContains">additionally searches for the keys as whole words inside keyString</param>
        public static bool TryDecode<T>(this string keyString, IDictionary<string, T> decoder, ref T ret,
            bool AlsoTryContains = false)
        {
            T s;
            // Null or empty keys never match, even if the dictionary holds an empty key.
            if (string.IsNullOrEmpty(keyString))
            {
                return false;
            }
            // The whole-key lookup uses the dictionary's own comparer, while the word search below
            // is always case-sensitive regex.
            var found = decoder.TryGetValue(keyString, out s);
            if (found)
            {
                ret = s;
                return true;
            }
            else
            {
                if (AlsoTryContains)
                {
                    // Longest keys are tried first so "violin ii" wins over "violin" when both
                    // occur as whole words.
                    foreach (KeyValuePair<string, T> keyValuePair in decoder.OrderByDescending(kvp => kvp.Key.Length))
                    {
                        if (Regex.IsMatch(keyString, @"\b" + Regex.Escape(keyValuePair.Key) + @"\b"))
                        {
                            ret = keyValuePair.Value;
                            return true;
                        }

                    }
                }
                return false;
            }
        }
        /// <summary>
        /// This overload repeats the IDictionary one; a SortedDictionary argument selects it
        /// directly.
        /// </summary>
        public static bool TryDecode<T>(this string keyString, SortedDictionary<string, T> decoder, ref T ret,
            bool AlsoTryContains = false)
        {
            T s;
            if (string.IsNullOrEmpty(keyString))
            {
                return false;
            }
            var found = decoder.TryGetValue(keyString, out s);
            if (found)
            {
                ret = s;
                return true;
            }
            else
            {
                if (AlsoTryContains)
                {
                    foreach (KeyValuePair<string, T> keyValuePair in decoder.OrderByDescending(kvp => kvp.Key.Length))
                    {
                        if (Regex.IsMatch(keyString, @"\b" + Regex.Escape(keyValuePair.Key) + @"\b"))
                        {
                            ret = keyValuePair.Value;
                            return true;
                        }

                    }
                }
                return false;
            }
        }

        /// <summary>
        /// For plain pair sequences the exact match is a linear scan and the first equal key wins,
        /// so duplicates resolve by order.
        /// </summary>
        public static bool TryDecode<T>(this string keyString, IEnumerable<KeyValuePair<string, T>> decoder, ref T ret,
             bool AlsoTryContains = false)
        {
            if (string.IsNullOrEmpty(keyString))
            {
                return false;
            }
            // The exact scan runs before any word search, so an exact key always beats a longer
            // key found as a word.
            foreach (KeyValuePair<string, T> keyValuePair in decoder)
            {
                if (keyString.Equals(keyValuePair.Key))
                {
                    ret = keyValuePair.Value;
                    return true;
                }
            }
            if (AlsoTryContains)
            {
                // OrderByDescending is stable, so keys of equal length keep their sequence order.
                foreach (KeyValuePair<string, T> keyValuePair in decoder.OrderByDescending(kvp => kvp.Key.Length))
                {
                    if (Regex.IsMatch(keyString, @"\b" + Regex.Escape(keyValuePair.Key) + @"\b"))
                    {
                        ret = keyValuePair.Value;
                        return true;
                    }

                }
            }
            return false;
        }
        /// <summary>
        /// Same rules as the pair overload, for tuple sequences.
        /// </summary>
        public static bool TryDecode<T>(this string keyString, IEnumerable<(string, T)> decoder, ref T ret,
             bool AlsoTryContains = false)
        {
            if (string.IsNullOrEmpty(keyString))
            {
                return false;
            }
            foreach (var t in decoder)
            {
                if (keyString.Equals(t.Item1))
                {
                    ret = t.Item2;
                    return true;
                }
            }
            if (AlsoTryContains)
            {
                foreach (var t in decoder.OrderByDescending(kvp => kvp.Item1.Length))
                {
                    if (Regex.IsMatch(keyString, @"\b" + Regex.Escape(t.Item1) + @"\b"))
                    {
                        ret = t.Item2;
                        return true;
                    }

                }
            }
            return false;
        }
    }
}
