/*
 * Coordinates what the sheet view shows. It loads or closes a graphical sheet, turns reported
 * score positions into a single cursor line, and passes each cursor update to a movement
 * controller that may scroll the view. In Following mode the reported position becomes the target
 * of a PTnController, and the controller's current value, not the raw position, places the cursor.
 * Layout changes (display width, display size, recalculation) put the cursor back from the last
 * reported data and redraw. The view region, the cursor list and the rendering manager are locked
 * where they change, and the note state manager shares the loaded sheet.
 */
using System;
using System.Diagnostics;
using System.Linq;
using SolnoLor.Common.Algorithms.Controller;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical.Rendering;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScoreVisualization;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.Common.Logging;
using System.Reflection;

namespace SolnoLor.MusicalScoreVisualization
{
	public class MusicSheetDisplayLogic
	{
		/// <summary>
		/// Set to a VerticalMovementController in the constructor; cursor updates and manual moves
		/// are forwarded to it.
		/// </summary>
		private DisplayMovementController displayMovementController;
		protected readonly SheetRenderingManager renderingManager;
		protected readonly ScreenViewingRegion viewRegion;
		protected GraphicalMusicSheet graphicalMusicSheet;
		protected readonly GraphicalNoteStateManager noteStateManager;

		// size of the currently displayed screen, to redisplay after a size change
		protected SizeF_2D previousDisplaySizeChangedSize;

		protected ISolnoLorInterface solnoLorInterface;
		protected IMusicSheetDisplayManager displayManager;
		protected ISolnoLorClient solnoLorClient;
		/// <summary>
		/// Null after loading or a reset, and before any report arrives; it is replayed after
		/// layout changes and when locking changes.
		/// </summary>
		protected CursorPosChangedData lastScorePositionData;

		protected bool lockDisplayToCursor = true;

		/// <summary>
		/// Raw predicted position from the latest report, before any smoothing.
		/// </summary>
		protected Fraction cursorPositionTimestamp;

		/// <summary>
		/// Smooths the cursor timestamp in Following mode, so the cursor glides instead of jumping
		/// to each detected position.
		/// </summary>
		protected PTnController cursorSmoothingController;
		protected Stopwatch cursorWatch = new Stopwatch();

		public MusicSheetDisplayLogic(IMusicSheetDisplay displayer,
			SheetRenderingManager renderingManager,
			ISolnoLorInterface solnoLorInterface,
			IMusicSheetDisplayManager displayManager,
			ISolnoLorClient solnoLorClient)
		{
			// The display receives this instance before any of the fields below are assigned.
			displayer.setComponents(this);
			this.solnoLorInterface = solnoLorInterface;
			this.displayManager = displayManager;
			this.solnoLorClient = solnoLorClient;
			this.renderingManager = renderingManager;

			viewRegion = renderingManager.MainViewingRegion;

			// needed for redrawing of objects on toole changed
			this.solnoLorClient.ToolChanged += renderingManager.toolChanged;
			noteStateManager = new GraphicalNoteStateManager();

			displayMovementController = new VerticalMovementController(solnoLorInterface, this);
			// The smoother is started here and disposed in dispose().
			cursorSmoothingController = new PTnController(null, 15, 100, 10);
			cursorSmoothingController.startControlling();
		}

		public GraphicalNoteStateManager NoteStateManager
		{
			get
			{
				return this.noteStateManager;
			}
		}

		public GraphicalMusicSheet GraphicalMusicSheet
		{
			get
			{
				return graphicalMusicSheet;
			}
		}

		public bool LockDisplayToCursor
		{
			get
			{
				return lockDisplayToCursor;
			}
			set
			{
				// Setting the current value again returns before any replay or callback. A real
				// change in either direction replays the last position, then raises the display
				// manager's callback with the new value.
				if (lockDisplayToCursor == value)
				{
					return;
				}
				lockDisplayToCursor = value;
				// update score position when switching to lock true
				if (lastScorePositionData != null)
				{
					this.scorePositionChanged(lastScorePositionData);
				}
				if (displayManager.LockDisplayToCursorChanged != null)
				{
					displayManager.LockDisplayToCursorChanged(solnoLorClient, value);
				}
			}
		}

		public float DisplayWidth
		{
			get
			{
				return this.getDisplayAreaInUnits().Width;
			}
		}

		public SheetRenderingManager RenderingManager
		{
			get
			{
				return renderingManager;
			}
		}

		/// <summary>
		/// Built from the view region's upper-left position and its size, all in units.
		/// </summary>
		public RectangleF_2D getDisplayAreaInUnits()
		{
			return new RectangleF_2D(viewRegion.UpperLeftPositionInUnits.X, viewRegion.UpperLeftPositionInUnits.Y,
				viewRegion.ViewRegionInUnits.Width, viewRegion.ViewRegionInUnits.Height);
		}

		/// <summary>
		/// Order matters here. The note state manager gets the sheet, movement is reset, the view
		/// takes the page width and locking is switched off. Only then is the rendering manager
		/// initialized with the new view size and given the sheet, and the cursor is placed at the
		/// selection start before the first redraw. A null sheet only clears the last position and
		/// leaves the current sheet in place.
		/// </summary>
		public void displayMusicSheet(GraphicalMusicSheet musicSheet)
		{
			lastScorePositionData = null;
			if (musicSheet == null)
			{
				return;
			}

			this.graphicalMusicSheet = musicSheet;
			noteStateManager.Sheet = this.graphicalMusicSheet;

			resetToStartPositionOccurred();

			lock (viewRegion)
			{
				viewRegion.WidthInUnits = graphicalMusicSheet.ParentMusicSheet.PageWidth;
			}

			// lastScorePositionData was cleared above, so this switch replays nothing; it only
			// raises the callback if the value actually changes.
			this.LockDisplayToCursor = false;

			renderingManager.initialize(0, viewRegion.ViewRegionInUnits.Width, 0, viewRegion.ViewRegionInUnits.Height);
			renderingManager.setMusicSheet(musicSheet);

			Fraction currentSelectionStart = graphicalMusicSheet.ParentMusicSheet.getEnrolledSelectionStartTimeStampWorkaround();
			calculateCursorFromTimestamp(currentSelectionStart);

			renderingManager.redraw();
		}

		/// <summary>
		/// Scrolls back to the top after removing the sheet from the renderer.
		/// </summary>
		public void closeCurrentMusicSheet()
		{
			renderingManager.setMusicSheet(null);
			graphicalMusicSheet = null;
			renderingManager.setYOffset(0, false);
		}

		/// <summary>
		/// Placing the cursor again at the selection start lets addCursorToSheet choose the style
		/// for the client's current mode.
		/// </summary>
		public void modeChanged(PsMode mode)
		{
			if (graphicalMusicSheet != null)
			{
				Fraction currentSelectionStart = graphicalMusicSheet.ParentMusicSheet.getEnrolledSelectionStartTimeStampWorkaround();
				calculateCursorFromTimestamp(currentSelectionStart);
			}
		}

		public virtual void manualMoveForward()
		{
			if (graphicalMusicSheet == null)
			{
				return;
			}
			displayMovementController.manualMoveForward();
		}

		public virtual void manualMoveBackward()
		{
			if (graphicalMusicSheet == null)
			{
				return;
			}
			displayMovementController.manualMoveBackward();
		}

		/// <summary>
		/// After the limits adapt, the cursor returns to the last reported position without
		/// smoothing or scrolling, and the sheet is redrawn.
		/// </summary>
		public void recalculateSheetOccurred()
		{
			renderingManager.adaptDisplayLimitsToSheet();
			if (lastScorePositionData != null)
			{
				calculateCursorFromTimestamp(lastScorePositionData.PredictedPosition);
			}
			renderingManager.redraw();
		}

		public void resetToStartPositionOccurred()
		{
			lastScorePositionData = null;
			displayMovementController.resetToStartPositionOccurred();
		}

		/// <summary>
		/// Entry point for position reports. The reset flag is read once and cleared on the shared
		/// data object, so later replays of the same object (from LockDisplayToCursor or
		/// displaySizeChanged) are not treated as resets.
		/// </summary>
		public void scorePositionChanged(CursorPosChangedData scorePositionChangedData)
		{
			if (graphicalMusicSheet == null)
			{
				return;
			}

			bool corePositionResetWorkaround = scorePositionChangedData.ResetOccurred;
			scorePositionChangedData.ResetOccurred = false;

			// Every reported position is kept: in Following mode it is the smoother's target, in
			// the other modes the cursor is put on it exactly.
			cursorPositionTimestamp = scorePositionChangedData.PredictedPosition;

			// On a reset the smoother is set straight to the new position, so the cursor does not
			// glide from the old place.
			if (corePositionResetWorkaround)
			{
				cursorSmoothingController.setOnlyCurrentValueDirectly(scorePositionChangedData.PredictedPosition.RealValue);
				cursorSmoothingController.setDirectly(scorePositionChangedData.PredictedPosition.RealValue);
			}

			graphicalMusicSheet.ParentMusicSheet.CurrentEnrolledPosition = scorePositionChangedData.PredictedPosition;

			if (corePositionResetWorkaround)
			{
				// resetToStartPositionOccurred clears lastScorePositionData, so it has to run
				// before the new data is stored.
				resetToStartPositionOccurred();
			}
			lastScorePositionData = scorePositionChangedData;

			scorePositionChanged(cursorPositionTimestamp, corePositionResetWorkaround);
		}

		// rewrite song to fit one system in the display
		public void adaptSystemBreaksToDisplayWidth()
		{
			// The page width is set to the current display width, and the backbuffer clear and the
			// recalculation run under the same lock.
			lock (renderingManager)
			{
				graphicalMusicSheet.ParentMusicSheet.PageWidth = DisplayWidth;
				renderingManager.clearBackbuffers();
				graphicalMusicSheet.reCalculate();
				recalculateSheetOccurred();

				// When not locked, the view scrolls to the first system below the old top edge, or
				// to the sheet's first measure if there is none.
				if (!this.LockDisplayToCursor)
				{
				    GraphicalMeasure visibleMeasure = getFirstVisibleMeasureOnDisplay();
				    if (visibleMeasure != null)
				    {
				        moveToMeasure(visibleMeasure);
				    }
				    else
				    {
				        moveToMeasure(graphicalMusicSheet.MusicPages[0].MusicSystems[0].StaffLines[0].Measures[0]);
				    }
				}
			}
		}

		public void moveToMeasure(GraphicalMeasure measure)
		{
			// The vertical offset is the y of the measure's system minus 15 units.
			renderingManager.setYOffset(measure.ParentStaffLine.ParentMusicSystem.PositionAndShape.AbsolutePosition.Y - 15, true);
		}

		/// <summary>
		/// Walks pages and systems in order and returns the first measure of the first staff line
		/// in the first system whose top y is greater than the view's top y. Returns null if no
		/// system qualifies.
		/// </summary>
		public GraphicalMeasure getFirstVisibleMeasureOnDisplay()
		{
			foreach (GraphicalMusicPage musicPage in this.graphicalMusicSheet.MusicPages)
			{
				foreach (MusicSystem musicSystem in musicPage.MusicSystems)
				{
					if (musicSystem.PositionAndShape.AbsolutePosition.Y > viewRegion.UpperLeftPositionInUnits.Y)
					{
						return musicSystem.StaffLines[0].Measures[0];
					}
				}
			}
			return null;
		}

		public void displaySizeChanged(SizeF_2D displaySizeInPixel, int topBarHeightInPixel, int bottomBarHeightInPixel)
		{
			// An equal size is ignored even if the bar heights changed; the size is stored only at
			// the end of the method.
			if (displaySizeInPixel.Equals(previousDisplaySizeChangedSize))
			{
				return;
			}
			renderingManager.displaySizeChanged(displaySizeInPixel, topBarHeightInPixel, bottomBarHeightInPixel);

			if (graphicalMusicSheet != null)
			{
				recalculateSheetOccurred();
				if (lastScorePositionData != null)
				{
					// Replays the last position so the cursor and the view follow the new layout.
					scorePositionChanged(lastScorePositionData);
				}
			}

			renderingManager.redraw();

			previousDisplaySizeChangedSize = displaySizeInPixel;
		}


		public void dispose()
		{
			try
			{
				// Any exception from either step is logged as an error rather than thrown.
				cursorSmoothingController.Dispose();
				this.solnoLorClient.ToolChanged -= renderingManager.toolChanged;
			}
			catch (Exception e)
			{
				var methodBase = MethodInfo.GetCurrentMethod();
				Logger.DefaultLogger.logError(LogLevel.Error,
					string.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), e);
			}
		}

		/// <summary>
		/// Turns an enrolled timestamp into the cursor line and a movement controller call, holding
		/// the view region lock, then redraws. Only Following mode goes through the smoother.
		/// </summary>
		private void scorePositionChanged(Fraction enrolledTimeStamp, bool resetOccurred)
		{
			Fraction noteViewTimestamp = enrolledTimeStamp;

			// In Following mode the target is pushed forward by the smoother's delay (TimeConstant
			// times N), so the smoothed cursor does not trail the player; the selection start is
			// left as it is.
			if (solnoLorInterface.Mode == PsMode.Following)
			{
				Fraction newCPos = enrolledTimeStamp;

				// At the selection start no push is added, so the cursor rests exactly there.
				if (enrolledTimeStamp != graphicalMusicSheet.ParentMusicSheet.SelectionStart)
				{
					var toKlimbForward = graphicalMusicSheet.ParentMusicSheet.SheetPlaybackSetting.getDurationAsNoteDuration((cursorSmoothingController.TimeConstant * cursorSmoothingController.N), 1024);
					newCPos = Fraction.plus(enrolledTimeStamp, toKlimbForward);
				}

				cursorSmoothingController.setExpectedValue(newCPos.RealValue);
				// The cursor uses the smoother's current value, approximated to a fraction within
				// 0.00390625 (1/256), not the target that was just set.
				noteViewTimestamp = Fraction.approximateFractionFromValue(cursorSmoothingController.CurrentValue, 0.00390625);
			}

			lock (viewRegion)
			{
				// The enrolled time is mapped onto the sheet's own timeline before its x position
				// and system are looked up.
				Fraction sheetTimestamp = graphicalMusicSheet.ParentMusicSheet.MusicPartManager.absoluteEnrolledToSheetTimestamp(noteViewTimestamp);

				var cursorPoints = graphicalMusicSheet.calculateXPositionFromTimestamp(sheetTimestamp);
				float xPos = cursorPoints.xPosition;
				MusicSystem correspondingSystem = cursorPoints.musicSystem;

				var points = this.calculateCursorPoints(xPos, correspondingSystem);
				PointF_2D cursorUpperPoint = points.cursorUpperPoint;
				PointF_2D cursorLowerPoint = points.cursorLowerPoint;

				addCursorToSheet(cursorUpperPoint, cursorLowerPoint);
				displayMovementController.scorePositionChanged(cursorUpperPoint, noteViewTimestamp, sheetTimestamp, correspondingSystem, resetOccurred);
			}

			((CanvasRenderingManager) RenderingManager).redraw();
		}

		/// <summary>
		/// Returns a vertical segment at xPos, running from the system's top to 4 units below the
		/// relative y of its last staff line. For example, a top of 100 and a relative y of 30 give
		/// (x, 100) and (x, 134). With no system or no staff lines, both points are default values.
		/// </summary>
		public (PointF_2D cursorUpperPoint, PointF_2D cursorLowerPoint) calculateCursorPoints(float xPos, MusicSystem correspondingSystem)
		{
			if (correspondingSystem == null || correspondingSystem.StaffLines.Count == 0)
			{
				return (default(PointF_2D), default(PointF_2D));
			}
			float yPos = correspondingSystem.PositionAndShape.AbsolutePosition.Y;
			float cursorOffset = correspondingSystem.StaffLines.Last().PositionAndShape.RelativePosition.Y + 4;

			var cursorUpperPoint = new PointF_2D(xPos, yPos);
			var cursorLowerPoint = new PointF_2D(xPos, yPos + cursorOffset);
			return (cursorUpperPoint, cursorLowerPoint);
		}

		/// <summary>
		/// Places the cursor without smoothing and without calling the movement controller, so the
		/// view does not scroll.
		/// </summary>
		private void calculateCursorFromTimestamp(Fraction enrolledTimestamp)
		{
			Fraction sheetTimestamp = graphicalMusicSheet.ParentMusicSheet.MusicPartManager.absoluteEnrolledToSheetTimestamp(enrolledTimestamp);

			var (xPos, correspondingSystem) = graphicalMusicSheet.calculateXPositionFromTimestamp(sheetTimestamp);

			var cursorPoints = this.calculateCursorPoints(xPos, correspondingSystem);
			PointF_2D cursorUpperPoint = cursorPoints.cursorUpperPoint;
			PointF_2D cursorLowerPoint = cursorPoints.cursorLowerPoint;

			addCursorToSheet(cursorUpperPoint, cursorLowerPoint);
		}

		private void addCursorToSheet(PointF_2D cursorUpperPoint, PointF_2D cursorLowerPoint)
		{
			// Only one cursor is kept; it is drawn in pause style in Following mode and in playback
			// style otherwise.
			lock (graphicalMusicSheet.Cursors)
			{
				graphicalMusicSheet.Cursors.Clear();
				RenderStyle renderStyle = RenderStyle.playback;
				if (solnoLorClient.Mode == PsMode.Following)
				{
					renderStyle = RenderStyle.pause;
				}

				GraphicalLine line = new GraphicalLine(cursorUpperPoint, cursorLowerPoint, 3, (int)renderStyle);
				graphicalMusicSheet.Cursors.Add(line);
			}
		}
	}
}
