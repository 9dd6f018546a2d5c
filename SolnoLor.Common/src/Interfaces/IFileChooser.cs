/*
 * Asks for a file path, optionally limited by a file-type filter.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IFileChooser
    {
        string selectFile();
        string selectFile(string fileTypeFilter);
    }
}
