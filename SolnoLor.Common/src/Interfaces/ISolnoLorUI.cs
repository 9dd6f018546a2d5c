/*
 * UI surface driven by callers. It has one visibility setter for each dialog or panel: the
 * following key-shift and BPM displays, library, instruments, measure and repetition navigators,
 * settings, about, feedback, sheet errors and sheet settings. It also has an editor for a
 * LibrarySheet's title and composer, and a call that hides open dialogs.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorUI
    {
        void setFollowingKeyShiftDisplayVisibility(bool visible);

        void setFollowingBpmDisplayVisibility(bool visible);

        void setLibraryVisibility(bool visible);

        void setInstrumentsDialogVisibility(bool visible);

        void setMeasureNavigatorDialogVisibility(bool visible);

        void setSettingsDialogVisibility(bool visible);

        void setAboutDialogVisibility(bool visible);

        void setFeedbackDialogVisibility(bool visible);

        void setMusicSheetErrorsDialogVisibility(bool visible);

        void setRepetitionNavigatorDialogVisibility(bool visible);

        void setSheetSettingsControlVisibility(bool visible);

        void openEditTitleAndComposerControl(LibrarySheet sheetParameters);

        void hideOpenDialogs();
    }
}
