/*
 * Reads sheet files from streams after being initialized with an instrument controller. It either
 * builds an IMusicSheet from a stream and path, with an optional title, or fills a LibrarySheet
 * passed by ref and returns it.
 */
using SolnoLor.Common.DataObjects;
using System.IO;


namespace SolnoLor.Common.Interfaces
{
    public interface ISheetReader
    {
        void initialize(IInstrumentController solnoLorInterface);

        IMusicSheet createIMusicSheet(Stream sheet, string path, string title = null);

        LibrarySheet readMusicSheetParameters(ref LibrarySheet sheetObject, Stream sheet, string path);
    }
}
