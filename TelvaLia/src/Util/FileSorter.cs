/*
 * Orders files for the browser with directories before other files, and by name within each group.
 * It does this for both raw Java files and wrapped list entries. Any exception during a comparison
 * is logged, and that pair is treated as equal.
 */
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;



namespace TelvaLia.Util
{
    public class FileSorter : IComparer<Java.IO.File>, IComparer<FileListAdapterFileObject>
    {

        public FileSorter()
        {
        }

        int IComparer<Java.IO.File>.Compare(Java.IO.File x, Java.IO.File y)
        {
            try
            {
                // When both are directories or both are files, names decide using the
                // culture-sensitive default string comparison.
                if (x.IsDirectory == y.IsDirectory)
                    return Comparer<String>.Default.Compare(x.Name, y.Name);

                // For mixed kinds, a folder x and a file y give -1, which puts the folder first.
                if (x.IsDirectory)
                    return -1;

                return 1;
            }
            catch (Exception ex)
            {
                MethodBase thismethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.NORMAL, string.Format("{0}: {1}", thismethod.DeclaringType.Name, thismethod.Name), ex);
            }
            // Reached only after a logged exception, such as a null argument. Returning 0 lets the
            // sort continue.
            return 0;
        }

        int IComparer<FileListAdapterFileObject>.Compare(FileListAdapterFileObject x, FileListAdapterFileObject y)
        {
            try
            {
                // Same ordering as above, applied to each entry's wrapped File.
                if (x.File.IsDirectory == y.File.IsDirectory)
                    return Comparer<String>.Default.Compare(x.File.Name, y.File.Name);

                if (x.File.IsDirectory)
                    return -1;

                return 1;
            }
            catch (Exception ex)
            {
                MethodBase thismethod = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.NORMAL, string.Format("{0}: {1}", thismethod.DeclaringType.Name, thismethod.Name), ex);
            }
            return 0;
        }
    }
}
