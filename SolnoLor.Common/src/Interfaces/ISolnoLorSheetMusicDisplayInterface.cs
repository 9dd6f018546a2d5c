/*
 * Full contract for a sheet music display host. It merges the main interface, client, library and
 * display manager contracts, and adds the current tool and a lookup from halftone to key name.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorSheetMusicDisplayInterface : ISolnoLorInterface, IInstrumentController, IMessageViewer, ISolnoLorPlaybackClient,
                                                              ISolnoLorClient, ISolnoLorClient_partLibrary, IMusicSheetDisplayManager
    {
        PsTool Tool { get; }

        string getKeyFromHalftone(int halftone);
    }
}
