/*
 * Wraps a Java file for the file-browser list, adding an optional display label and a
 * parent-directory flag that together decide the row's text.
 */
using System;

namespace TelvaLia.Util
{
    public class FileListAdapterFileObject : Java.Lang.Object
    {
        /// <summary>
        /// Shared by every instance; it is the text shown for any entry flagged as the parent
        /// directory.
        /// </summary>
        public static String ParentFolderString
        {
            get;set;
        }

        public FileListAdapterFileObject(Java.IO.File file, bool isParentDir, String displayString = null)
        {
            this.DisplayString = displayString;
            SetFile(file, isParentDir);
        }
        public Java.IO.File File
        {
            get; private set;
        }

        public bool IsParentDir
        {
            get; private set;
        }

        public String DisplayString
        {
            get; private set;
        }

        public void SetFile(Java.IO.File file, bool isParentDir)
        {
            this.File = file;
            this.IsParentDir = isParentDir;
        }


        public String StringForFileBrowser
        {
            get
            {
                // The parent flag wins, then a non-empty DisplayString, then the file name. File
                // must be non-null, since Name is read first even when it goes unused.
                String Name = File.Name;
                if (!String.IsNullOrEmpty(this.DisplayString))
                    Name = this.DisplayString;

                if (this.IsParentDir)
                {
                    return FileListAdapterFileObject.ParentFolderString;
                }
                return Name;
            }
        }
    }
}
