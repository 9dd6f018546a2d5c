/*
 * Manages the sheet music library: retrieving and sorting it, thumbnails, saving and loading
 * per-sheet parameters, checking for and deleting sheets. This sits on top of the lookup and
 * network import inherited from IMusicLibraryOrchestra. initialize supplies the sheet manager, the
 * message viewer and the instrument controller.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public interface ILibraryManager : System.IDisposable, IMusicLibraryOrchestra
    {
        void initialize(ISolnoLorClient_partLibrary sheetManager, IMessageViewer messageViewer, IInstrumentController instrumentController);
        void retrieveLibrary();

        SortType ActiveSortType { get; }

        SizeF_2D getThumbnailImageSize();

        bool saveSheetParameters(IMusicSheet sheet);

        bool loadSheetParameters(ISettableMusicSheet sheet);

        bool setThumbnailImage(LibrarySheet sheet, object image);

        bool saveMusicSheetParameterObject(LibrarySheet sheet);

        void sortLibrary();

        bool ContainsSheet(LibrarySheet sheetParameterObject);

        bool deleteSheet(LibrarySheet sheetParameterObject);
    }
}
