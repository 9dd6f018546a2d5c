using SolnoLor.Common.Strings;

namespace SolnoLor.MusicalScore.ScoreIO
{
    /// <summary>
    /// Lets the reader write value.toInteger() for StringToNumberConverter.toInteger(value).
    /// </summary>
    internal static class StringToIntegerExtension
    {
        internal static int toInteger(this string numberString)
        {
            return StringToNumberConverter.toInteger(numberString);
        }
    }
}
