/*
 * Declares three client contracts. ISolnoLorClient joins state reporting, playback control and
 * position requests, and adds queries, tool and lead-sheet requests, key-shifted following, and
 * cursor and tool callbacks. ISolnoLorClient_partLibrary opens, verifies, closes and removes
 * library sheets. ISolnoLorClient_partRequestStates asks for a mode and for current, start and end
 * positions.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorClient : ICoreStateReporter, IPlaybackController, ISolnoLorClient_partRequestStates, ISolnoLorPlaybackClient
    {
        /// <summary>
        /// Pairs with queryResult: ShowQueryDelegate carries a QueryType and data, and queryResult
        /// takes a QueryType, a result and data.
        /// </summary>
        ShowQueryDelegate QueryRequested { get; set; }

        void queryResult(QueryType type, object result, object data);

        bool AllowKeyShiftedFollowing { get; }

        void requestTool(PsTool newTool);

        void requestLeadSheet(bool leadSheet);

        CursorPositionChangedDelegate CursorPositionChanged { get; set; }

        ToolChangedDelegate ToolChanged { get; set; }
    }

    public interface ISolnoLorClient_partLibrary
    {
        void openLibrarySheet(LibrarySheet librarySheet);
        void verifyLibrarySheet(LibrarySheet musicSheet);
        void closeLibrarySheet();
        void removeMusicSheetFromLib(LibrarySheet musicSheet);
    }

    public interface ISolnoLorClient_partRequestStates
    {
        void requestMode(PsMode newMode);
        void requestPosition(Fraction newPosition);
        void requestStartPosition(Fraction newStartPosition);
        /// <summary>
        /// Start and end positions can be requested either as a Fraction timestamp or as a measure
        /// number.
        /// </summary>
        void requestStartPosition(int MeasureNumber);
        void requestEndPosition(Fraction newEndPosition);
        void requestEndPosition(int MeasureNumber);
    }
}
