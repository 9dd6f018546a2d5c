/*
 * Scrolls the view sideways so the cursor stays on screen; the manual move and reset hooks do
 * nothing.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Graphical.SheetData;

namespace SolnoLor.MusicalScoreVisualization
{
	public class HorizontalMovementController : DisplayMovementController
	{
		public HorizontalMovementController(ISolnoLorInterface solnoLorInterface, MusicSheetDisplayLogic logic)
		: base(solnoLorInterface, logic)
		{
		}

		public override void manualMoveBackward()
		{
		}

		public override void manualMoveForward()
		{
		}

		public override void resetToStartPositionOccurred()
		{
		}

		public override void scorePositionChanged(PointF_2D upperCursorPoint, Fraction enrolledTimeStamp, Fraction sheetTimestamp, MusicSystem curSystem, bool resetOccurred)
		{
			float xUnitMargin = logic.RenderingManager.MainViewingRegion.UpperLeftPositionInUnits.X;
			float xCursorInPixel = logic.RenderingManager.MainViewingRegion.transformPositionXToScreenCoordinates(upperCursorPoint.X);
			float screenPixelWidth = logic.RenderingManager.MainViewingRegion.DisplaySizeInPixel.Width;
			// A zero or negative width would make the ratio meaningless, so the view is left where
			// it is.
			if (screenPixelWidth <= 0)
			{
				return;
			}

			// Past 80% of the screen width, the ratio drops in steps of 0.6 and the offset grows
			// by the same amount until the ratio is at most 0.8. For example, a ratio of 0.9 takes
			// one step and becomes 0.3, so the left edge moves right by 0.6 screen widths,
			// converted to units.
			float screenRatio = xCursorInPixel / screenPixelWidth;
			if (screenRatio > 0.8)
			{
				float xOffsetInPixel = 0;
				while (screenRatio > 0.8)
				{
					screenRatio = screenRatio - 0.6f;
					xOffsetInPixel = xOffsetInPixel + 0.6f;

				}
				// The view moves only when a system was found, the display is locked to the cursor
				// and no touch is active.
				if (curSystem != null && logic.LockDisplayToCursor && !logic.RenderingManager.TouchActive)
				{
					float xPositionInUnits = xUnitMargin + (logic.RenderingManager.MainViewingRegion.transformLengthXToUnitCoordinates(xOffsetInPixel * screenPixelWidth));
					logic.RenderingManager.setXPosition(xPositionInUnits, true);
				}
			}
		}
	}
}
