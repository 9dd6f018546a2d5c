/*
 * Splits the sheet display between the main viewing region and two extra regions, one for a
 * repetition start and one for the current position, which a RepetitionViewManager keeps in step.
 * Size changes, viewport changes and score-position updates go to that manager under a lock on
 * mainViewingRegion, followed by a redraw. While the manager is in split-screen state, painting
 * and tap mapping use the two extra regions; otherwise the single-view base behaviour applies. The
 * constructor subscribes to the interface's lock-to-cursor event and Dispose unsubscribes before
 * disposing the base.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.RenderingCommon;
using System;
using System.Reflection;

namespace SolnoLor.MusicalScoreVisualization
{
    public class SplitViewSheetRenderingManager : SheetRenderingManager
    {
        private RepetitionViewManager repetitionViewManager;

        /// <summary>
        /// Created once and never replaced, so the manager and paint always work on the same two
        /// region objects.
        /// </summary>
        private readonly ScreenViewingRegion repetitionStartRegion;
        private readonly ScreenViewingRegion repetitionCurPosRegion;

        public SplitViewSheetRenderingManager(Common.Interfaces.ISolnoLorSheetMusicDisplayInterface solnoLorInterface, 
                                              IMusicSheetDisplay displayer) 
            : base(solnoLorInterface, displayer)
        {
            repetitionStartRegion 
                = new ScreenViewingRegion(mainViewingRegion.DisplaySizeInPixel, 
                                          100.0f);

            repetitionCurPosRegion 
                = new ScreenViewingRegion(mainViewingRegion.DisplaySizeInPixel, 
                                          100.0f);

            // The manager gets the main region, both extra regions and this instance, so it can
            // reposition regions and call back into the rendering manager.
            repetitionViewManager 
                = new RepetitionViewManager(mainViewingRegion, 
                                            repetitionStartRegion, repetitionCurPosRegion,
                                            displayer.DisplayInteractionManager, 
                                            solnoLorInterface, solnoLorInterface, this);

            // Paired with the removal in Dispose; without it the interface would keep this
            // instance reachable and keep calling it after disposal.
            solnoLorInterface.LockDisplayToCursorChanged
                                     += this.lockDisplayToCursorChanged;

            displayer.DisplayInteractionManager.addListener(this);
        }

        public override void setMusicSheet(GraphicalMusicSheet musicSheet)
        {
            // A null sheet still reaches the base, which clears its own sheet, but the repetition
            // manager keeps whatever sheet it had before.
            if (musicSheet != null)
            {
                repetitionViewManager.MusicSheet = musicSheet;
            }
            base.setMusicSheet(musicSheet);
        }

        public override void displaySizeChanged(SizeF_2D displaySizeInPixel, int topBarHeightInPixel, int bottomBarHeightInPixel)
        {
            // The base locks the same object again, which is allowed because Monitor locks are
            // re-entrant. The repetition regions are resized only after the base has updated the
            // main region.
            lock (mainViewingRegion)
            {
                base.displaySizeChanged(displaySizeInPixel, topBarHeightInPixel, bottomBarHeightInPixel);
                repetitionViewManager.displaySizeChanged(displaySizeInPixel);
            }
        }

        public override PointF_2D getClickPosition(float relativePositionX, float relativePositionY)
        {
            lock (mainViewingRegion)
            {
                if (repetitionViewManager.State == RepetitionViewManager.ViewingState.SplitScreen)
                {
                    try
                    {
                        ScreenViewingRegion  region = null;
                        // The current-position region is tested first, so it wins where both
                        // regions contain the tap. If neither contains it, region stays null, the
                        // access below throws, the exception is logged as a warning, and the base
                        // mapping is used.
                        if (repetitionViewManager.CurPosViewRegion.isInsideDisplayArea(relativePositionX, relativePositionY))
                        {
                            region = repetitionViewManager.CurPosViewRegion;
                        }

                        else if (repetitionViewManager.RepetitionStartRegion.isInsideDisplayArea(relativePositionX, relativePositionY))
                        {
                            region = repetitionViewManager.RepetitionStartRegion;
                        }
                        // Rescales the tap into the region's own 0..1 range; for a region starting
                        // at X 0.5 with width 0.5, a tap at 0.75 gives 0.5, which lands halfway
                        // across the region's width in units.
                        float  RelWidthTapped 
                            = (relativePositionX - region.RelativeDisplayPosition.X) 
                                    / region.RelativeDisplaySize.Width;
                        float  RelHeightTapped 
                            = (relativePositionY - region.RelativeDisplayPosition.Y) 
                                    / region.RelativeDisplaySize.Height;
                        return new PointF_2D(region.UpperLeftPositionInUnits.X + region.ViewRegionInUnits.Width * RelWidthTapped,
                                             region.UpperLeftPositionInUnits.Y + region.ViewRegionInUnits.Height * RelHeightTapped);
                    }

                    catch (Exception ex)
                    {
                        System.Reflection.MethodBase site = System.Reflection.MethodBase.GetCurrentMethod();
                        Common.Logging.Logger.DefaultLogger.logError(Common.Enums.LogLevel.WARN,
                            string.Format("{0}: {1}", site.DeclaringType.Name, site.Name), ex);
                    }
                }
                return base.getClickPosition(relativePositionX, relativePositionY);
            }
        }

        public override void Dispose()
        {
            repetitionViewManager.Dispose();
            solnoLorInterface.LockDisplayToCursorChanged
                                     -= this.lockDisplayToCursorChanged;
            base.Dispose();
        }

        internal override void scorePositionChanged(PointF_2D upperCursorPoint,
                                            Fraction enrolledTimeStamp, Fraction sheetTimeStamp,
                                            MusicSystem system, bool resetOccurred, bool smoothAnimation)
        {
            lock (mainViewingRegion)
            {
                // Unlike the base, no Y offset is computed here; the repetition manager receives
                // the timestamps and system and decides how the views follow the cursor.
                repetitionViewManager.simpleScorePositionChanged(enrolledTimeStamp, sheetTimeStamp, 
                                                                 system, resetOccurred, smoothAnimation);

                this.redraw();
            }
        }

        protected override void paint()
        {
            if (repetitionViewManager.State == RepetitionViewManager.ViewingState.Normal)
            {
                base.paint();   // --> normal paint method with one display.
                return;
            }
            // From here we repaint the two views. 

            if (musicSheetRenderer != null)
            {
                musicSheetRenderer.MasterLayer = 1;                                     // draw to layer 1
                // The region's position is stored relative to the display, so multiplying by the
                // display size in pixels places the clip at the region's pixel origin.
                musicSheetRenderer.setClippingRect(new RectangleF_2D( repetitionCurPosRegion.RelativeDisplayPosition.X * repetitionCurPosRegion.DisplaySizeInPixel.Width,
                                                                      repetitionCurPosRegion.RelativeDisplayPosition.Y * repetitionCurPosRegion.DisplaySizeInPixel.Height,
                                                                      repetitionCurPosRegion.RegionSizeInPixel.Width,
                                                                      repetitionCurPosRegion.RegionSizeInPixel.Height));
            }
            this.musicSheetDrawer.ScreenViewingRegion = repetitionCurPosRegion;                       // Current Position View 
            this.musicSheetDrawer.drawSheet(graphicalMusicSheet);
            if (musicSheetRenderer != null)
            {
                musicSheetRenderer.MasterLayer = 0;
                musicSheetRenderer.setClippingRect(new RectangleF_2D(0.0f, 0.0f, 
                                                        repetitionStartRegion.RegionSizeInPixel.Width,
                                                        repetitionStartRegion.RegionSizeInPixel.Height));
            }
            this.musicSheetDrawer.ScreenViewingRegion = repetitionStartRegion;                        // repetition start view
            // The overlay rectangle is added before the start-region sheet is drawn, so it goes
            // out in the same pass as that view.
            this.display.Renderer.add(repetitionViewManager.getOutOfRepOverlayRect(), 7);   // on top -> gray area
            this.musicSheetDrawer.SplitScreenLineColor = 12;      // has to draw the red stuff, <- repetitions
            this.musicSheetDrawer.drawSheet(graphicalMusicSheet);
            // Resetting to -1 keeps the split-screen lines out of every later drawing through this
            // drawer, including the single-view paint.
            this.musicSheetDrawer.SplitScreenLineColor = -1;

        }

        protected override void horizontalViewportChanged(float offsetX, float rangeX)
        {
            // offsetX is not used; only a changed width, compared exactly, triggers the manager
            // update and a redraw.
            if (mainViewingRegion.WidthInUnits == rangeX)
                return;

            mainViewingRegion.WidthInUnits = rangeX;
            repetitionViewManager.widthInUnitsChanged();
            this.redraw();
        }

        protected override void verticalViewportChanged(float offsetY, float rangeY)
        {
            // Only the Y offset is applied and rangeY is not used. The current-position region is
            // then resynchronised so it follows the main region's new position.
            mainViewingRegion.UpperLeftPositionInUnits
                    = new PointF_2D(mainViewingRegion.UpperLeftPositionInUnits.X, offsetY);
            repetitionViewManager.syncCurrentPosRegionToMainRegion();
            this.redraw();
        }

        private void lockDisplayToCursorChanged(Common.Interfaces.ISolnoLorPlaybackClient psInterface, bool state)
        {
            repetitionViewManager.lockDisplayToCursorStateChanged(state);
        }

    }
}
