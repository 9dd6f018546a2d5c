/*
 * Builds short debug strings for arrays by formatting each item, separating items with semicolons
 * and wrapping them in braces.
 */
namespace SolnoLor.Common.Debug
{
    public class DebugUtil
    {
        public static string getArrayString(float[] toString)
        {
            string str = "{";
            // The 00.00 format pads to two integer digits, so {1.5, 2} becomes "{ 01.50; 02.00 }"
            // once the trailing semicolon is cut.
            foreach (var f in toString) str += " " + $"{f:00.00}" + ";";
            str = str.Substring(0, str.Length - 1) + " }";
            return str;
        }

        public static string getArrayString(double[] toString)
        {
            string str = "{";
            foreach (var v in toString)
            {
                // Narrowed to float so doubles print in the same format as the float overload.
                float f = (float)v;
                str += " " + $"{f:00.00}" + ";";
            }

            str = str.Substring(0, str.Length - 1) + " }";
            return str;
        }

        public static string getArrayString<T>(T[] toString)
        {
            string str = "{";
            foreach (var f in toString) str += " " + f + ";";
            str = str.Substring(0, str.Length - 1) + " }";
            return str;
        }
   
    }
}
