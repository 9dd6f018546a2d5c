/*
 * Controls the drawn sheet: locking the view to the cursor, recalculating and redrawing the
 * layout, fitting system breaks to the page width, scrolling by page, jumping to a measure, and
 * turning single or double touch handling off.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IMusicSheetDisplayManager
    {
        bool LockDisplayToCursor { get; }

        LockDisplayToCursorChangedDelegate LockDisplayToCursorChanged { get; set; }

        void requestLockDisplayToCursor(bool locked);
        void recalculateGraphicalMusicSheet();
        void redrawGraphicalMusicSheet(bool enforceRedrawOfMusicSystems = false);
        void adaptSystemBreaksToPageWidth();
        void scrollPageUp();
        void scrollPageDown();
        void goToMeasure(int value);
        void singleTouchDisable(bool disable);
        void doubleTouchDisable(bool disable);
    }
}
