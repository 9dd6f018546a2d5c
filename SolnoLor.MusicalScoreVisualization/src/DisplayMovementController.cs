/*
 * Base for objects that move the visible part of the sheet when the cursor changes. Each subclass
 * gets the shared display logic and interface, then implements the reset, position-change and
 * manual forward/backward hooks.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScoreVisualization
{
	public abstract class DisplayMovementController
	{
		protected MusicSheetDisplayLogic logic;
		protected ISolnoLorInterface solnoLorInterface;

		public DisplayMovementController(ISolnoLorInterface solnoLorInterface, MusicSheetDisplayLogic logic)
		{
			this.solnoLorInterface = solnoLorInterface;
			this.logic = logic;
		}

		public abstract void resetToStartPositionOccurred();
		/// <summary>
		/// Receives the cursor's upper point in sheet units, the enrolled and sheet timestamps, and
		/// the system that holds the cursor.
		/// </summary>
		public abstract void scorePositionChanged(PointF_2D upperCursorPoint, Fraction enrolledTimeStamp, Fraction sheetTimestamp, MusicSystem curSystem, bool resetOccurred);
		public abstract void manualMoveForward();
		public abstract void manualMoveBackward();
	}
}
