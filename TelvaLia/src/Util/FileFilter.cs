/*
 * Decides which entries a Java file listing keeps: directories pass, and other files pass when
 * their name ends with any suffix in FilterList, ignoring case.
 */
using Java.IO;
using System;
using System.Collections.Generic;

namespace TelvaLia.Util
{
    public class FileFilter : Java.Lang.Object, IFileFilter, IDisposable
    {

        public readonly List<String> FilterList;

        public FileFilter()
        {
            FilterList = new List<string>();
        }

        bool IFileFilter.Accept(File file)
        {
            // The directory test sits inside the loop, so an empty FilterList rejects everything,
            // including directories.
            foreach (String FilterString in FilterList)
            {
                if (file.IsDirectory || file.Name.EndsWith(FilterString, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        void IDisposable.Dispose()
        {
            base.Dispose();
        }
    }
}
