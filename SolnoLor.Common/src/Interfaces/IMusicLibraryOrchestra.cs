/*
 * Looks up library sheets by id string, imports a sheet's MusicXML from the network, and reads a
 * library sheet back as an XDocument or as a stream.
 */
using System.IO;
using System.Xml.Linq;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    public interface IMusicLibraryOrchestra
    {
        LibrarySheet getMusicSheetByIdString(string id);

        LibrarySheet importMusicSheetFromNetwork(string id, XDocument musicXml);
        XDocument getXDocumentFromLibrary(LibrarySheet librarySheet);
        Stream getStreamFromLibrary(LibrarySheet librarySheet);
    }
}
