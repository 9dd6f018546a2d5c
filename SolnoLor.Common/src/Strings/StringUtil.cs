/*
 * Tests for a word delimited only by spaces or a trailing period, not by full word-boundary
 * matching.
 */
namespace SolnoLor.Common.Strings
{
    public class StringUtil
    {
        public static bool stringContainsSeparatedWord(string str, string word)
        {
            //a following "." also counts as delimiter, e.g. "1/E."
            if ((str == word)
                || (str.Contains(" " + word))
                || (str.Contains(word + " "))
                || (str.Contains(word + ".")))
            {
                // A match needs str to equal word, a space before word, or a space or period after
                // it.
                return true;
            }
            return false;
        }

    }
}
