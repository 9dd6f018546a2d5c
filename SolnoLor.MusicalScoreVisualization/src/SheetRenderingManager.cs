using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScoreVisualization.Drawing;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using System;
using System.Linq;
using System.Threading;

namespace SolnoLor.MusicalScoreVisualization
{
    /// <summary>
    /// This is the main interface that handles the visualization of the graphical music sheet.
    /// </summary>
    public partial class SheetRenderingManager : AbstractZoomView, IZoomView, IDisposable
    {
        protected readonly ISolnoLorSheetMusicDisplayInterface solnoLorInterface;
        protected readonly IMusicSheetDrawer musicSheetDrawer;
        protected GraphicalMusicSheet graphicalMusicSheet;
        protected IMusicSheetDisplay display;
        protected IMusicSheetRenderer musicSheetRenderer;

        private readonly IMusicSheetDrawer toImageMusicSheetDrawer;
        private float yOffsetMouseDown;
        private float unlockCursorDistancePixel;
        private float relativeTopPosition;       //!< between 0.0f (top) and 1.0f (bottom) so that for example at 1/3 the current cursor position is displayed.
        protected float internalPreviewImageScale;

        public bool SingleTouchDisabled { get; set; }
        public bool DoubleTouchDisabled { get; set; }

        protected override bool convertToUnitsReady()
        {
            return (graphicalMusicSheet != null);
        }

        protected override void unitPosTouched(PointF_2D PosInUnits, float relPosX, float relPosY)
        {
            lock (mainViewingRegion)
            {
                if (!this.SingleTouchDisabled && this.UserDisplayInteraction != null)
                {
                    this.UserDisplayInteraction(new PointF_2D(relPosX, relPosY), PosInUnits,
                                                InteractionType.SingleTouch);
                }
            }
        }

        protected override void unitPosDoubleTouched(PointF_2D PosInUnits, float relPosX, float relPosY)
        {
            lock (mainViewingRegion)
            {
                if (!this.DoubleTouchDisabled && this.UserDisplayInteraction != null)
                {
                    this.UserDisplayInteraction(new PointF_2D(relPosX, relPosY), PosInUnits,
                                               InteractionType.DoubleTouch);
                }
            }
        }

        protected override void unitPosTouchDown(PointF_2D PosInUnits, float relPosX, float relPosY)
        {
            lock (mainViewingRegion)
            {
                if (this.UserDisplayInteraction != null)
                {
                    this.UserDisplayInteraction(new PointF_2D(relPosX, relPosY), PosInUnits,
                                                InteractionType.TouchDown);
                }
                this.yOffsetMouseDown = PosInUnits.Y;
            }
        }

        protected override void unitPosTouchUp(PointF_2D PosInUnits, float relPosX, float relPosY)
        {
            lock (mainViewingRegion)
            {
                if (this.UserDisplayInteraction != null)
                {
                    this.UserDisplayInteraction(new PointF_2D(relPosX, relPosY), PosInUnits,
                                                InteractionType.TouchUp);
                }
                if (!displayInteractionManager.WasZoomGestureActive)
                {
                    this.unlockFromCursorIfNecessary(PosInUnits);
                }
                yOffsetMouseDown = float.MinValue;
            }
        }

        protected override void unitPosMove(PointF_2D TappedPosInUnits, PointF_2D SheetPosInUnits, float relPosX, float relPosY)
        {
            lock (mainViewingRegion)
            {
                if (this.UserDisplayInteraction != null)
                {
                    this.UserDisplayInteraction(new PointF_2D(relPosX, relPosY), TappedPosInUnits,
                                                InteractionType.Move);
                }
                this.unlockFromCursorIfNecessary(SheetPosInUnits);
            }
        }

        public UserDisplayInteractionDelegate UserDisplayInteraction { get; set; }

        public ScreenViewingRegion MainViewingRegion
        {
            get { return mainViewingRegion; }
        }

        public int TopBarHeightInPixel { get; set; }
        public int BottomBarHeightInPixel { get; set; }

        public void setRenderers(IMusicSheetRenderer windowRenderer, IImageRenderer previewRenderer)
        {
            musicSheetRenderer = windowRenderer;
            musicSheetDrawer.setRenderer(windowRenderer);
            toImageMusicSheetDrawer.setRenderer(previewRenderer);
        }

        public virtual void setMusicSheet(GraphicalMusicSheet musicSheet)
        {
            musicSheetDrawer.disposeAllBackbuffers();
            graphicalMusicSheet = musicSheet;
            CanvasDataObjectSet = true;
            this.adaptDisplayLimitsToSheet();
            this.setYOffset(EngravingRules.Rules.TitleTopDistance - topBarHeightInUnits() 
                              - relativeTopPosition * heightWithoutTopBottomBarsInUnits(), true);

            this.redraw();
        }

        public void viewportXChanged(float offsetX, float rangeX)
        {
            if (graphicalMusicSheet == null)
                return;                                                 // display not ready yet

            lock (mainViewingRegion)
            {
                horizontalViewportChanged(offsetX, rangeX);
            }

        }

        public void viewportYChanged(float offsetY, float rangeY)
        {
            if (graphicalMusicSheet == null)
                return;                                                 // display not ready yet

            if (this.yOffsetMouseDown <= float.MinValue)
                this.yOffsetMouseDown = offsetY;

            lock (mainViewingRegion)
            {
                verticalViewportChanged(offsetY, rangeY);
            }

        }

        public virtual void displaySizeChanged(SizeF_2D displaySizeInPixel, int topBarHeightInPixel, int bottomBarHeightInPixel)
        {
            base.displaySizeChanged(displaySizeInPixel.Width, displaySizeInPixel.Height);
            TopBarHeightInPixel = topBarHeightInPixel;
            BottomBarHeightInPixel = bottomBarHeightInPixel;

            musicSheetDrawer.disposeAllBackbuffers();

            if ((Math.Abs(displaySizeInPixel.Width - 0.0f) < 0.0000001f) ||
                (Math.Abs(displaySizeInPixel.Height - 0.0f) < 0.0000001f))
            {
                return;                                     // size is not really there, yet
            }

            lock (mainViewingRegion)
            {
                if (graphicalMusicSheet != null)
                {
                    graphicalMusicSheet.enforceRedrawOfMusicSystems();
                }
                display.DisplayInteractionManager.displaySizeChanged(displaySizeInPixel.Width, displaySizeInPixel.Height);
                this.adaptDisplayLimitsToSheet();
            }

        }

        internal float calcDisplayYPosition(MusicSystem system)
        {
            return system.PositionAndShape.AbsolutePosition.Y + system.PositionAndShape.BorderMarginTop
                     - topBarHeightInUnits() - relativeTopPosition * heightWithoutTopBottomBarsInUnits();
        }

        internal float yPositionForLastSystem(MusicSystem lastSystem)
        {
            return lastSystem.PositionAndShape.AbsolutePosition.Y + lastSystem.PositionAndShape.BorderMarginBottom
                                      - topBarHeightInUnits() - (1.0f - relativeTopPosition)
                                        * heightWithoutTopBottomBarsInUnits();
        }

        internal virtual void scorePositionChanged(PointF_2D upperCursorPoint,
                                           Fraction enrolledTimeStamp, Fraction sheetTimeStamp,
                                           MusicSystem system, bool resetOccurred, bool smoothAnimation)
        {
            float DisplayYPoosition = this.calcDisplayYPosition(system);

                this.setYPosition(DisplayYPoosition, smoothAnimation);

            this.redraw();
        }

        internal virtual void setXPosition(float positionXInUnits, bool animated)
        {
            lock (mainViewingRegion)
            {
                if (solnoLorInterface.LockDisplayToCursor)
                {
                    this.setXOffset(positionXInUnits, animated);
                }
            }
        }

        internal virtual void setYPosition(float positionYInUnits, bool animated)
        {
            lock (mainViewingRegion)
            {
                if (solnoLorInterface.LockDisplayToCursor)
                {
                    this.setYOffset(positionYInUnits, animated);
                }
            }
        }

        public void clearBackbuffers()
        {
            musicSheetDrawer.disposeAllBackbuffers();
        }

        public object createPreviewImage(int imageWidth, int imageHeight)
        {
#if !XF
            try
            {
                if (this.display.PreviewImageRenderer == null)
                    return null;

                Monitor.Enter(this);
                try
                {
                    SizeF_2D size = new SizeF_2D(imageWidth * internalPreviewImageScale, 
                                                 imageHeight * internalPreviewImageScale);
                    display.PreviewImageRenderer.createNewImage(size);
                     
                    this.toImageMusicSheetDrawer.disposeAllBackbuffers();
                    this.toImageMusicSheetDrawer.ScreenViewingRegion
                                                     = new ScreenViewingRegion(size, 
                                                            graphicalMusicSheet.ParentMusicSheet.PageWidth);
                    this.toImageMusicSheetDrawer.drawSheet(graphicalMusicSheet);
                    this.display.PreviewImageRenderer.setClippingRect(new RectangleF_2D(0.0f, 0.0f,
                                                                                        size.Width, size.Height));
                    this.display.PreviewImageRenderer.swapPrimitivesLists();
                    this.display.PreviewImageRenderer.prepareDrawing();
                    this.display.PreviewImageRenderer.draw();
                    this.display.PreviewImageRenderer.finalizeDrawing();
                }
                finally
                {
                    Monitor.Exit(this);
                }

                object resultImg = null;
                if ((internalPreviewImageScale < 0.99f) || (1.01f < internalPreviewImageScale))
                {
                    resultImg = this.display.PreviewImageRenderer.getResizedImage(1.0f / this.internalPreviewImageScale);
                }
                else
                {
                    resultImg = this.display.PreviewImageRenderer.getImage();
                }
                this.display.PreviewImageRenderer.removeAllBackBuffers();

                return resultImg;
            }
            catch (Exception e)
            {
                System.Reflection.MethodBase site = System.Reflection.MethodBase.GetCurrentMethod();
                Common.Logging.Logger.DefaultLogger.logError(Common.Enums.LogLevel.Error,
                    string.Format("{0}: {1}", site.DeclaringType.Name, site.Name), e);
            }
#endif
            return null;
        }

        public Drawing.DrawingParameters DrawingParameters
        {
            get { return this.musicSheetDrawer.DrawingParameters; }
        }

        public virtual void Dispose()
        {
            dispose();
        }

        public float topBarHeightInUnits()
        {
            return mainViewingRegion.transformLengthYToUnitCoordinates((float)TopBarHeightInPixel);
        }

        public float bottomBarHeightInUnits()
        {
            return mainViewingRegion.transformLengthYToUnitCoordinates((float)BottomBarHeightInPixel);
        }

        public float heightWithoutTopBottomBarsInUnits()
        {
            return mainViewingRegion.ViewRegionInUnits.Height - topBarHeightInUnits() - bottomBarHeightInUnits();
        }

        public float activePositionToBottomBarHeight()
        {
            return (mainViewingRegion.ViewRegionInUnits.Height - topBarHeightInUnits() - bottomBarHeightInUnits())
                            * (1.0f - 2.0f * relativeTopPosition);
        }

        public virtual PointF_2D getClickPosition(float relativePositionX, float relativePositionY)
        {
            return mainViewingRegion.transformToUnitCoordinates(new PointF_2D(relativePositionX, relativePositionY));
        }

        public void adaptDisplayLimitsToSheet()
        {
            if (graphicalMusicSheet == null)
                    return;
            if (graphicalMusicSheet.MusicPages.Count == 0)
                    return;
            if (graphicalMusicSheet.MusicPages[0].MusicSystems.Count == 0)
                return;             // still empty when called from the constructor

            this.OffsetX_min = 0;
            this.RangeX_min = graphicalMusicSheet.MinAllowedSystemWidth;
            this.RangeX_max = 300;
            this.OffsetY_min = -0.3f * RangeY;

            BoundingBox lastSystemRelPos = graphicalMusicSheet.MusicPages.Last().PositionAndShape;
            this.OffsetY_max = Math.Max(0.0f, lastSystemRelPos.BorderMarginBottom - 0.7f * RangeY);
            if (OffsetY > this.OffsetY_max)
            {
                this.setYOffset(this.OffsetY_max, true);
            }
        }

        public void toolChanged(ISolnoLorPlaybackClient client, Common.Enums.PsTool currentTool, Common.Enums.PsTool previousTool)
        {
            if (this.usesManuallyControlledZoomMode == true)
            {
                mouseZoomMode = (currentTool == Common.Enums.PsTool.Zoom);
            }
        }

        protected override void paint()
        {
            if (musicSheetRenderer != null)
            {
                musicSheetRenderer.MasterLayer = 0;
                musicSheetRenderer.setClippingRect(new RectangleF_2D(0.0f, 0.0f, 
                                                       mainViewingRegion.RegionSizeInPixel.Width, 
                                                       mainViewingRegion.RegionSizeInPixel.Height));
            }
            this.musicSheetDrawer.SplitScreenLineColor = -1;
            this.musicSheetDrawer.ScreenViewingRegion = mainViewingRegion;
            this.musicSheetDrawer.drawSheet(graphicalMusicSheet);
        }

        protected override void paintingIdleActions()
        {
            if (graphicalMusicSheet == null)
                return;

            if (solnoLorInterface.RunningState == Common.Enums.PsState.Running)
                return;                     // don't get in the way

            Monitor.Enter(this);
            try
            {
                Monitor.Enter(mainViewingRegion);
                try
                {

                    bool needBreak = false;
                    foreach (var page in this.graphicalMusicSheet.MusicPages)
                    {
                        foreach (MusicSystem system in page.MusicSystems)
                        {
                            try
                            {
                                if (!musicSheetDrawer.enoughImageMemoryAvailable(system)
                                    || (solnoLorInterface.RunningState == Common.Enums.PsState.Running))
                                {
                                    needBreak = true;
                                    break;
                                }
                                if (system.NeedsToBeRedrawn &&
                                     !display.Renderer.hasBackBufferImageForId(system.UniqueId))
                                {
                                    RectangleF_2D idleAreaInUnits;
                                    this.musicSheetDrawer.prepareSystemImage(system, out idleAreaInUnits);
                                    needBreak = true;
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                System.Reflection.MethodBase site = System.Reflection.MethodBase.GetCurrentMethod();
                                Common.Logging.Logger.DefaultLogger.logError(Common.Enums.LogLevel.Error,
                                    string.Format("{0}: {1}", site.DeclaringType.Name, site.Name), e);
                            }
                        }
                        if (needBreak)
                            break;
                    }
                }
                finally
                {
                    Monitor.Exit(mainViewingRegion);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void unlockFromCursorIfNecessary(PointF_2D PosInUnits)
        {
            if (!solnoLorInterface.LockDisplayToCursor)
                return;
            if (this.solnoLorInterface.Tool == Common.Enums.PsTool.Zoom)
                return;  // no need to unlock if you want to zoom on items.
            if (display.DisplayInteractionManager.ZoomGestureActive || display.DisplayInteractionManager.WasZoomGestureActive)
                return;

            float yDistanceMousePos = Math.Abs((PosInUnits.Y - yOffsetMouseDown) * mainViewingRegion.RegionSizeInPixel.Height
                                               / mainViewingRegion.ViewRegionInUnits.Height);

            if (yDistanceMousePos > unlockCursorDistancePixel)
            {
                solnoLorInterface.requestLockDisplayToCursor(false);
            }
        }
    }
}
