/*
 * Keeps a repetition (or a looped selection) readable when its systems do not fit on screen, by
 * switching between a normal view and a split view. In the split view an upper region pins the
 * repetition start and a lower region follows the cursor. Each cursor move enters through
 * simpleScorePositionChanged, which stores the timestamps and runs scorePositionChanged to find
 * firstSystem, lastSystem and the next back jump and to choose the state; only then does
 * calcYPositionForSystem use those fields to pick the scroll target. When the cursor crosses the
 * back jump in split state, RepetitionAnimation runs, and animationEnded scrolls the view,
 * re-anchors the lower region and returns to Normal.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.MusicSource;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;
using System;
using System.Linq;
using System.Reflection;

namespace SolnoLor.MusicalScoreVisualization
{
    public class RepetitionViewManager : IDisposable
    {

        /// <summary>
        /// Started when the cursor crosses the active back jump in split state; its AnimationEnded
        /// event is handled by animationEnded and unsubscribed in Dispose.
        /// </summary>
        private RepetitionAnimation repetitionAnimation;

        // screenViewRegion for the upper displayed area containing entire repetition of interest (only saluation (+ eventually activePosition bar)...
        private ScreenViewingRegion repetitionStartRegion;

        // screenViewRegion for the current pos region being displayed on the lower part of the screen 
        private ScreenViewingRegion repetitionCurPosRegion;

        private GraphicalMusicSheet musicSheet;
        private AbstractDisplayInteractionManager displayInteractionManager;
        private IMusicSheetDisplayManager displayManager;
        private SheetRenderingManager renderingManager;

        /// <summary>
        /// Next back jump from the repetition transform of the current timestamp; the previous
        /// value is kept so that crossing it between two updates can be detected.
        /// </summary>
        private Fraction currentActiveBackJump;
        private Fraction previousActiveBackJump;
        /// <summary>
        /// Systems holding the repetition or selection start and its end; written by the
        /// getFirstAndLastSystem methods, possibly as null.
        /// </summary>
        public MusicSystem firstSystem;
        public MusicSystem lastSystem;

        public bool lastSystemIsCompletelyInside = false;

        /// <summary>
        /// Null until the second position update; it is the lower bound of the back jump crossing
        /// test.
        /// </summary>
        private Fraction previousTimestamp = null;
        private Fraction currentTimestamp;

        /// <summary>
        /// In start region units: spans from x 0 to the x of the repetition's first measure, over
        /// the start region's full height.
        /// </summary>
        private RectangleF_2D outOfRepOverlayRect;

        private ViewingState state;

        private ScreenViewingRegion mainViewingRegion;
        private ICoreStateReporter coreStateReporter;
        /// <summary>
        /// Units from the start region top down to the first system's bottom border plus
        /// RepetitionRegionBottomMargin.
        /// </summary>
        public float repetitionStartRegionInitialHeightInUnits = 0;
        public bool repetitionFitsToScreen;

        private readonly float RepetitionRegionBottomMargin = 2f;
        private readonly float splitSeparatorLineThickness = 1f;

        public enum ViewingState
        {
            Normal,
            SplitScreen
        }


        public RepetitionViewManager(ScreenViewingRegion mainViewingRegion, ScreenViewingRegion repetitionStartRegion, ScreenViewingRegion repetitionCurPosRegion,
                                     AbstractDisplayInteractionManager displayInteractionManager, IMusicSheetDisplayManager displayManager, ICoreStateReporter coreStateReporter,
                                     SheetRenderingManager renderingManager)
        {
            this.mainViewingRegion = mainViewingRegion;
            this.displayInteractionManager = displayInteractionManager;
            this.displayManager = displayManager;
            this.coreStateReporter = coreStateReporter;
            this.repetitionStartRegion = repetitionStartRegion;
            // The start region is always drawn at the top of the display.
            this.repetitionStartRegion.RelativeDisplayPosition = new PointF_2D(0, 0);
            this.repetitionCurPosRegion = repetitionCurPosRegion;
            this.state = ViewingState.Normal;
            this.renderingManager = renderingManager;

            repetitionAnimation = new RepetitionAnimation(renderingManager, this.mainViewingRegion, this.repetitionStartRegion);
            repetitionAnimation.AnimationEnded += animationEnded;
        }


        public GraphicalMusicSheet MusicSheet
        {
            set
            {
                this.musicSheet = value;
                // Both sub regions take the page width, and a new sheet drops any split state and
                // back jump.
                repetitionCurPosRegion.WidthInUnits = repetitionStartRegion.WidthInUnits = musicSheet.ParentMusicSheet.PageWidth;
                setState(ViewingState.Normal);
                currentActiveBackJump = null;
            }
        }

        public ViewingState State
        {
            get { return state; }
        }

        public bool RepetitionIsActive = false;
        public ScreenViewingRegion RepetitionStartRegion
        {
            get { return repetitionStartRegion; }
        }

        public ScreenViewingRegion CurPosViewRegion
        {
            get
            {
                return repetitionCurPosRegion;
            }
        }

        /// <summary>
        /// Unlocking forces Normal directly; locking changes nothing here, since setState allows
        /// SplitScreen only while the display is locked to the cursor.
        /// </summary>
        public void lockDisplayToCursorStateChanged(bool state)
        {
            if (!state)
            {
                this.state = ViewingState.Normal;
            }

        }



        public void simpleScorePositionChanged(Fraction enrolledTimeStamp, Fraction sheetTimeStamp, MusicSystem system, bool resetOccurred, bool smoothAnimation)
        {
            try
            {
                // The previous timestamp must be taken before the current one is overwritten,
                // because the crossing test in scorePositionChanged compares the two.
                previousTimestamp = currentTimestamp;
                currentTimestamp = Fraction.createFromFraction(enrolledTimeStamp);
                // Must run before calcYPositionForSystem, which reads firstSystem, lastSystem,
                // RepetitionIsActive and state as set here.
                scorePositionChanged();
                float yPosition = calcYPositionForSystem(system);
                // While animating, scrolling belongs to the animation; animationEnded sets the
                // final position.
                if (!repetitionAnimation.Animating)
                {
                    renderingManager.setYPosition(yPosition, smoothAnimation);
                }


            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so one bad update does not stop later ones.
                MethodBase method = MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), ex);
            }
        }

        public void Dispose()
        {
            repetitionAnimation.Dispose();
            repetitionAnimation.AnimationEnded -= animationEnded;
        }

        private void animationEnded(object o)
        {
            // Snaps the main view, without smoothing, to the start region's top, then puts the
            // lower region back below the start region.
            renderingManager.setYPosition(repetitionStartRegion.UpperLeftPositionInUnits.Y, false);
            syncCurrentPosRegionToMainRegion();
            setState(ViewingState.Normal);
        }

        /// <summary>
        /// Starts from the cursor system's own Y. For an active repetition that fits completely,
        /// anchors at firstSystem; else, if the span from the cursor system to lastSystem fits,
        /// uses the last system position. Otherwise the default stays.
        /// </summary>
        private float calcYPositionForSystem(MusicSystem systemOfCursor)
        {
            float yPositionForSystemOfCursor = renderingManager.calcDisplayYPosition(systemOfCursor);
            if (RepetitionIsActive && lastSystem != null)
            {
                if (firstSystem != null && systemsFitToViewingRegion(firstSystem, lastSystem))
                {
                    yPositionForSystemOfCursor = renderingManager.calcDisplayYPosition(firstSystem);
                }
                else if (systemsFitToViewingRegion(systemOfCursor, lastSystem))
                {

                    yPositionForSystemOfCursor = renderingManager.yPositionForLastSystem(lastSystem);
                    if (state == ViewingState.SplitScreen)
                    {
                        // limit the move up of the main screen so that the separator line will not go down
                        float maxYDist = lastSystem.PositionAndShape.AbsolutePosition.Y + lastSystem.PositionAndShape.BorderMarginTop
                            - splitSeparatorLineThickness - repetitionStartRegion.ViewRegionInUnits.Height;
                        if (yPositionForSystemOfCursor > maxYDist)
                        {
                            yPositionForSystemOfCursor = maxYDist;
                        }
                    }

                }
            }
            return yPositionForSystemOfCursor;
        }

        /// <summary>
        /// Measures from the upper system's top border to the lower system's bottom border.
        /// Example: 100 + (-4) = 96 and 180 + 20 = 200 give a span of 104, which fits only if the
        /// bar height is above 104.
        /// </summary>
        private bool systemsFitToViewingRegion(MusicSystem upper, MusicSystem lower)
        {
            bool result = (lower.PositionAndShape.AbsolutePosition.Y + lower.PositionAndShape.BorderMarginBottom
                    - upper.PositionAndShape.AbsolutePosition.Y - upper.PositionAndShape.BorderMarginTop < renderingManager.activePositionToBottomBarHeight());
            return result;
        }

        /// <summary>
        /// Example: yPos 90, first system at 100 with bottom margin 20, plus 2 gives 32 units; with
        /// a main view 160 units high the relative height is 0.2.
        /// </summary>
        private void setRepetitionViewRegionToSystem(Repetition repetition)
        {
            float activeRegionHeight = renderingManager.topBarHeightInUnits();
            float yPos = renderingManager.calcDisplayYPosition(firstSystem);
            repetitionStartRegion.UpperLeftPositionInUnits = new PointF_2D(mainViewingRegion.UpperLeftPositionInUnits.X, yPos);
            repetitionStartRegionInitialHeightInUnits = firstSystem.PositionAndShape.AbsolutePosition.Y + firstSystem.PositionAndShape.BorderMarginBottom + RepetitionRegionBottomMargin - yPos;
            repetitionStartRegion.RelativeDisplaySize = new SizeF_2D(1, repetitionStartRegionInitialHeightInUnits / mainViewingRegion.ViewRegionInUnits.Height);
            RectangleF_2D startPointerRect = new RectangleF_2D(0, repetitionStartRegion.UpperLeftPositionInUnits.Y, 0,
                                                              repetitionStartRegion.ViewRegionInUnits.Height);
            try
            {
                // A bad StartIndex or a missing graphical measure throws; it is logged at DEBUG
                // and the overlay keeps width 0.
                SourceMeasure sourceMeasure = musicSheet.ParentMusicSheet.SourceMeasures[repetition.StartIndex];

                GraphicalMeasure graphicalMeasure = musicSheet.getGraphicalFromSourceMeasure(sourceMeasure)[0];
                if (graphicalMeasure != null)
                {
                    // Clamped so a negative measure X gives an empty overlay rather than a
                    // negative width.
                    startPointerRect.Width = Math.Max(0, graphicalMeasure.PositionAndShape.AbsolutePosition.X);
                }
            }
            catch (Exception ex)
            {
                MethodBase method = MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.DEBUG, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), ex);
            }

            outOfRepOverlayRect = startPointerRect;

        }

        public Rectangle2D getOutOfRepOverlayRect()
        {
            // Converts the unit rectangle with the start region's transform, as the overlay is
            // drawn over that region.
            RectangleF_2D screenRect = repetitionStartRegion.transformToScreenCoordinates(outOfRepOverlayRect);

            return new Rectangle2D(screenRect.X, screenRect.Y, screenRect.Width, screenRect.Height, 13, 0f, 0f);
        }

        /// <summary>
        /// Puts the lower region directly under the start region on the display and scrolls its
        /// content down by the start region's height, so together they continue the main view.
        /// Example: start relative height 0.3 gives position 0.3 and height 0.7.
        /// </summary>
        public void syncCurrentPosRegionToMainRegion()
        {
            repetitionCurPosRegion.UpperLeftPositionInUnits = new PointF_2D(mainViewingRegion.UpperLeftPositionInUnits.X,
                                                                            mainViewingRegion.UpperLeftPositionInUnits.Y + repetitionStartRegion.ViewRegionInUnits.Height);
            repetitionCurPosRegion.RelativeDisplayPosition = new PointF_2D(0, repetitionStartRegion.RelativeDisplaySize.Height);
            repetitionCurPosRegion.RelativeDisplaySize = new SizeF_2D(1, 1 - repetitionStartRegion.RelativeDisplaySize.Height);
        }


        private void scorePositionChanged()
        {
            if (currentTimestamp == null)
            {
                return;
            }
            
            // Back jump fields stay frozen during the animation, so the crossing is not detected
            // twice.
            if (repetitionAnimation.Animating)
            {
                return;
            }

            previousActiveBackJump = currentActiveBackJump;


            // Yields the repetition containing the current timestamp and its next back jump,
            // either of which may be null.
            var timestampTransform = musicSheet.ParentMusicSheet.MusicPartManager.getCurrentRepetitionTimestampTransform(currentTimestamp);
                
            

            Repetition currentRepetition = timestampTransform.CurRepetition;
            currentActiveBackJump = timestampTransform.NextBackJump;
            bool loop = coreStateReporter.Loop;

            bool isSelectionRepetition = false;

            // In loop mode the selection end acts as the back jump when there is none or when it
            // comes earlier; the flag routes system lookup to the selection.
            if (loop)
            {
                if (previousActiveBackJump == null || musicSheet.ParentMusicSheet.SelectionEnd < previousActiveBackJump)
                {
                    // this is necessary because selections are no official backward jumps in sampleData
                    previousActiveBackJump = musicSheet.ParentMusicSheet.SelectionEnd;
                    isSelectionRepetition = true;
                }
            }

            if (state == ViewingState.SplitScreen)
            {

                if (previousActiveBackJump != null)
                {
                    // Because && binds tighter than ||, this fires when the back jump lies in
                    // (previousTimestamp, currentTimestamp], or, in loop mode, when it equals the
                    // selection end and time went backwards. Example: back jump 8, previous 7.5,
                    // current 8 fires.
                    if (previousActiveBackJump > previousTimestamp && previousActiveBackJump <= currentTimestamp
                        || loop // jump from end selection to selection start oder anderer seitensprung
                        && musicSheet.ParentMusicSheet.SelectionEnd == previousActiveBackJump
                        && currentTimestamp.RealValue < previousTimestamp.RealValue)
                    {
                        // Returns before systems or RepetitionIsActive change; animationEnded
                        // restores Normal.
                        repetitionAnimation.start();
                        return;
                    }
                }
            }

            bool repetitionActive = false;
            if(isSelectionRepetition)
            {
                repetitionActive = getFirstAndLastSystemFromSelection();
            }
            else if (currentRepetition != null && currentActiveBackJump != null)
            {
                repetitionActive = getFirstAndLastSystemFromRepetition(currentRepetition);
            }

            RepetitionIsActive = repetitionActive;

            // Split view is ruled out when no repetition was found, when there is no back jump
            // outside loop mode, or when the whole repetition already fits.
            if(!repetitionActive)
            {
                setState(ViewingState.Normal);
                return;
            }

            if (currentActiveBackJump == null && !loop)
            {
                setState(ViewingState.Normal);
                return;
            }
            repetitionFitsToScreen = systemsFitToViewingRegion(firstSystem, lastSystem);
            if (repetitionFitsToScreen)
            {
                setState(ViewingState.Normal);
                return;
            }

            // The start region is placed only for a real repetition; a selection-only loop keeps
            // its last placement.
            if (currentRepetition != null)
            {
                setRepetitionViewRegionToSystem(currentRepetition);
            }

            (float x, MusicSystem systemOfCursor) = musicSheet.calculateXPositionFromTimestamp(musicSheet.ParentMusicSheet.MusicPartManager.absoluteEnrolledToSheetTimestamp(currentTimestamp));

            bool systemOfCursorVisible = false;

            // lastSystemIsCompletelyInside is reported through the out parameter.
            mainViewingRegion.isVisible(lastSystem.PositionAndShape, out lastSystemIsCompletelyInside);
            mainViewingRegion.isVisible(systemOfCursor.PositionAndShape, out systemOfCursorVisible);
            // Split view is entered only on the last system, and only if the start region takes
            // under 0.65 of the display height, leaving at least 0.35 for the lower region;
            // leaving the last system ends it.
            if (systemOfCursor == lastSystem)
            {
                // this is the last system where changes of state make sense
                if (state == ViewingState.Normal)
                {
                    // check if there is enough space below for subView
                    if (repetitionStartRegion.RelativeDisplaySize.Height < 0.65)
                    {
                        setState(ViewingState.SplitScreen);
                    }
                }
                syncCurrentPosRegionToMainRegion();
            }
            else
            {
                if (state == ViewingState.SplitScreen)
                {
                    setState(ViewingState.Normal);
                }
            }


            // The animation gets the lower region, the systems and the start region's relative
            // height, computed as in setRepetitionViewRegionToSystem.
            repetitionAnimation.setData(repetitionCurPosRegion, firstSystem, lastSystem, repetitionStartRegionInitialHeightInUnits / mainViewingRegion.ViewRegionInUnits.Height);

        }

        /// <summary>
        /// The stop point is a small amount before the back jump, converted from enrolled to sheet
        /// time, so it falls in the last measure before the jump and not the one after. Both fields
        /// are written even when null, replacing stale systems.
        /// </summary>
        private bool getFirstAndLastSystemFromRepetition(Repetition currentRepetition)
        {
            Fraction repStart = currentRepetition.getFirstSourceMeasure().AbsoluteTimestamp;

            Fraction minusSmallValue = Fraction.minus(currentActiveBackJump, new Fraction(1, 64, 0, true));
            Fraction repetitionStop = musicSheet.ParentMusicSheet.MusicPartManager.absoluteEnrolledToSheetTimestamp(minusSmallValue);

            (float firstXPos, MusicSystem firstSystem) firstSystemTuple = musicSheet.calculateXPositionFromTimestamp(repStart);
            (float xpos, MusicSystem firstSystem) = firstSystemTuple;
            this.firstSystem = firstSystem;

            (float lastXPos, MusicSystem lastSystem) lastSystemTuple = musicSheet.calculateXPositionFromTimestamp(repetitionStop);
            (float lastXPos, MusicSystem lastSystem) = lastSystemTuple;

            this.lastSystem = lastSystem;
            if (firstSystem == null || lastSystem == null)
            {
                return false;
            }
            return true;
        }

        private bool getFirstAndLastSystemFromSelection()
        {
            // Returns early without touching firstSystem or lastSystem, which then keep their
            // earlier values.
            if(musicSheet.ParentMusicSheet.SelectionEnd == null)
            {
                return false;
            }

            (float x, MusicSystem firstSystem) = musicSheet.calculateXPositionFromTimestamp(musicSheet.ParentMusicSheet.SelectionStart);
            this.firstSystem = firstSystem;
            (float x2, MusicSystem lastSystem) = musicSheet.calculateXPositionFromTimestamp(musicSheet.ParentMusicSheet.SelectionEnd);
            this.lastSystem = lastSystem;
            if (firstSystem == null || lastSystem == null)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// SplitScreen is refused unless the display is locked to the cursor; Normal is always
        /// accepted.
        /// </summary>
        internal void setState(ViewingState newState)
        {

            if (newState == RepetitionViewManager.ViewingState.SplitScreen && !displayManager.LockDisplayToCursor)
            {
                // no splitScreen when not aligned..
                return;
            }
            this.state = newState;
        }

        public void displaySizeChanged(SizeF_2D displaySizeInPixel)
        {
            try
            {
                // Both sub regions share the full display pixel size; their relative sizes pick
                // their share of it.
                this.repetitionStartRegion.DisplaySizeInPixel = this.repetitionCurPosRegion.DisplaySizeInPixel = displaySizeInPixel;

            }
            catch (Exception ex)
            {
                MethodBase method = MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), ex);
            }
        }

        public void widthInUnitsChanged()
        {
            try
            {
                // Sub regions follow the main region's width, then the layout is recomputed.
                this.repetitionStartRegion.WidthInUnits = this.repetitionCurPosRegion.WidthInUnits =
                this.mainViewingRegion.WidthInUnits;

                recalcViewsAfterDisplayOrViewportChange();
            }
            catch (Exception ex)
            {
                MethodBase method = MethodInfo.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Error, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), ex);
            }
        }


        /// <summary>
        /// Reruns scorePositionChanged on the stored timestamp; the scroll position itself is left
        /// unchanged until the next cursor update.
        /// </summary>
        private void recalcViewsAfterDisplayOrViewportChange()
        {
            if (displayManager.LockDisplayToCursor)
            {
                scorePositionChanged();
            }
        }

    }
}
