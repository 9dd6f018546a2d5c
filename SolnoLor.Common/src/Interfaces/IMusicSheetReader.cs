using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// setSolnoLorInterface must be called before sheets are created.
    /// </summary>
    public interface IMusicSheetReader
    {
        void setSolnoLorInterface(IInstrumentController solnoLorInterface);

        IMusicSheet createIMusicSheet(IXmlElement root, string path);

        /// <summary>
        /// Fills the passed-in library entry by ref and also returns it.
        /// </summary>
        LibrarySheet readMusicSheetParameters(ref LibrarySheet sheetObject, IXmlElement root, string path);
    }
}
