/*
 * Thin wrappers that parse a string as a double with the invariant culture, so the decimal point
 * is always a period, or as an int.
 */
using System;
using System.Globalization;

namespace SolnoLor.Common.Strings
{
    public static class StringToNumberConverter
    {
        public static double toNumber(string numberString)
        {
            return Convert.ToDouble(numberString, CultureInfo.InvariantCulture);
        }
        
        public static int toInteger(this string numberString)
        {
            // Uses the current culture; a null string gives 0.
            return Convert.ToInt32(numberString);
        }
    }
}
