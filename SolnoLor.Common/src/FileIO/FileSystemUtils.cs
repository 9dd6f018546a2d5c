/*
 * Small path helpers that treat slash and backslash alike.
 */
using System;
using System.Linq.Expressions;
using SolnoLor.Common.Debug;

namespace SolnoLor.Common.FileIO
{
    public class FileSystemUtils
    {
        public static bool filePathsAreEqual(string path1, string path2)
        {
            // The comparison is ordinal and case-sensitive after separators are unified, so a\b
            // equals a/b but not A/b.
            return (path1.Replace("\\", "/").Equals(path2.Replace("\\", "/")));
        }

        public static string getFilenameFromCompletePath(string path)
        {
            if(string.IsNullOrEmpty(path))
                return string.Empty;

            char[] delimiter1 = new char[] { '/', '\\' };
            // C:\music\song.xml gives song.xml, while a path ending in a separator gives an empty
            // string.
            string[] pathSplits = path.Split(delimiter1, 50);
            return pathSplits[pathSplits.Length - 1];
        }

    }
}
