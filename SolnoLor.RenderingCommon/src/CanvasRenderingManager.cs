/*
 * Coordinates drawing between a background loop, a renderer and a display. redraw signals an
 * auto-reset event. The loop wakes, runs the subclass's paint under locks on the manager and the
 * viewing region, waits for renderingFinished, swaps the renderer's primitive lists and asks the
 * display to render. render draws the prepared primitives and always sets renderingFinished,
 * releasing the loop's next wait. Viewport and display size changes update the shared viewing
 * region and request a redraw.
 */
namespace SolnoLor.RenderingCommon {
	using System;
	using System.Threading.Tasks;
	using System.Threading;
	using System.Reflection;

	using Common.Logging;
	using Common.Enums;
	using Common.DataObjects;

    public abstract class CanvasRenderingManager {
         protected ICanvasRenderer renderer;
        protected IRenderingDisplay display;
        protected abstract void paint();
        /// <summary>
        ///  indicates that the last rendering thread has finished and the next rendering thread can start rendering. 
        /// initialized set to prepare first rendering; will be reset in paintingThreadLoop
        /// </summary>
        protected EventWaitHandle renderingFinished = new EventWaitHandle(true, EventResetMode.ManualReset);

        /// <summary>
        /// While false, the loop consumes redraw requests without painting.
        /// </summary>
        public bool CanvasDataObjectSet { get; protected set; } = true;

        /// <summary>
        /// Auto-reset: several redraw calls before the loop wakes collapse into one paint, because
        /// each successful wait consumes the signal.
        /// </summary>
        protected EventWaitHandle newRedrawWanted = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Counts consecutive failed doRendering calls; a success resets it, and retries stop after
        /// five.
        /// </summary>
        protected int tryAgainToRenderCount = 0;
        protected float aspectRatio = 1;

        protected readonly ScreenViewingRegion mainViewingRegion = new ScreenViewingRegion();

        #region constructors

        /// <summary>
        /// The loop starts here, but it paints only after a redraw is requested while a display is
        /// set.
        /// </summary>
        public CanvasRenderingManager(ICanvasRenderer renderer = null, ICanvasRenderingDisplay display = null) {
            this.renderer = renderer;
            this.display = display;

            Task paintingThread = new Task(paintingThreadLoop);
            paintingThread.Start();
        }
        #endregion

        public IRenderingDisplay Display {
            set { display = value; }
        }

        /// <summary>
        /// The renderer lock keeps drawing and swapPrimitivesLists apart. finalizeDrawing runs even
        /// when drawing throws, and renderingFinished is set even if finalizing throws. Errors are
        /// logged and rethrown.
        /// </summary>
        public void render() {
            lock (this.renderer) {
                try {
                    this.renderer.prepareDrawing();
                    this.renderer.draw();
                }
                catch (Exception ex) {
                    MethodBase mb = MethodInfo.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Info, mb.DeclaringType.Name + ": " + mb.Name, "Renderer PrepareDrawing or draw", ex);
                    throw;
                }
                finally {
                    try {
                        this.renderer.finalizeDrawing();
                    }
                    catch (Exception ex) {
                        MethodBase mb = MethodInfo.GetCurrentMethod();
                        Logger.DefaultLogger.logError(LogLevel.Info, mb.DeclaringType.Name + ": " + mb.Name, "Renderer FinalizeDrawing", ex);
                        throw;
                    }
                    finally {
                        this.renderingFinished.Set();
                    }
                }
            }
        }

        public void redraw() {
            newRedrawWanted.Set();
        }

        /// <summary>
        /// The region and the clipping rectangle change under the region lock, so paint, which
        /// holds that lock, never sees a half-applied size.
        /// </summary>
        public virtual void displaySizeChanged(float displayWidthInPixel, float displayHeightInPixel) {

            SizeF_2D displaySize = new SizeF_2D(displayWidthInPixel, displayHeightInPixel);
            aspectRatio = displaySize.AspectRatio;

            lock (mainViewingRegion) {
                this.mainViewingRegion.DisplaySizeInPixel = displaySize;
                this.renderer.setClippingRect(new RectangleF_2D(0, 0, this.mainViewingRegion.RegionSizeInPixel.Width, this.mainViewingRegion.RegionSizeInPixel.Height));
            }
            redraw();
        }

        public void freeMemory() {
            renderer.freeMemory();
        }

        /// <summary>
        /// The spans result is discarded; only visibility is returned.
        /// </summary>
        public bool graphicalObjectIsVisible(BoundingBox boundingBox) {
            bool spans = false;
            lock (mainViewingRegion) {
                return mainViewingRegion.isVisible(boundingBox, out spans);
            }
        }

        #region private Methods
        /// <summary>
        /// Updates and redraws only when offset or range differs, so repeated identical viewport
        /// reports cause no repaint.
        /// </summary>
        protected virtual void horizontalViewportChanged(float offsetX, float rangeX) {
            lock (mainViewingRegion) {
                if (this.mainViewingRegion.UpperLeftPositionInUnits.X != offsetX || this.mainViewingRegion.WidthInUnits != rangeX) {
                    this.mainViewingRegion.UpperLeftPositionInUnits = new PointF_2D(offsetX, this.mainViewingRegion.UpperLeftPositionInUnits.Y);
                    this.mainViewingRegion.WidthInUnits = rangeX;
                    redraw();
                }
            }
        }

        protected virtual void verticalViewportChanged(float offsetY, float rangeY) {
            lock (mainViewingRegion) {
                if (this.mainViewingRegion.UpperLeftPositionInUnits.Y != offsetY || this.mainViewingRegion.HeightInUnits != rangeY) {
					this.mainViewingRegion.UpperLeftPositionInUnits = new PointF_2D(this.mainViewingRegion.UpperLeftPositionInUnits.X, offsetY);
                    this.mainViewingRegion.HeightInUnits = rangeY;
                    redraw();
                }
            }
        }

        #endregion

        /// <summary>
        /// The wait timeout grows by 250 ms after each idle timeout (250, 500, 750 ...) and drops
        /// back to 250 after a redraw request.
        /// </summary>
        private void paintingThreadLoop() {
            int waitTime = 250;
            int waitUntilCheckForNewPaintingStart = waitTime;
            while (true) {
                try {
                    bool paintWanted = this.newRedrawWanted.WaitOne(waitUntilCheckForNewPaintingStart);
                    if (paintWanted) {

                        waitUntilCheckForNewPaintingStart = waitTime;
                        
                        if (this.display != null && this.CanvasDataObjectSet) {
                            lock (this) {
                                lock (mainViewingRegion) {
                                    paint();
                                }
                            }
                            // Reset re-arms the handle so the next cycle blocks until render sets
                            // it again.
                            this.renderingFinished.WaitOne(); //we wait here again so that time for painting, in which the renderer could accept new images, is free and not wasted
                            this.renderingFinished.Reset();

                            lock (this.renderer) {
                                renderer.swapPrimitivesLists();
                            }

                            // On failure no render will set renderingFinished, so it is set here.
                            // A retry redraw is scheduled after a 300 ms delay on a separate task,
                            // for at most five failures in a row.
                            bool ok = this.display.doRendering();
                            if (!ok) {
                                //render Call didnn't work (may be no renderer set) -> let the thread try again later if this is not too often
                                this.renderingFinished.Set();
                                if (this.tryAgainToRenderCount < 5) {
                                    this.tryAgainToRenderCount++;
                                    Task t = new Task(() => {
                                        using (EventWaitHandle dontWait = new EventWaitHandle(false, EventResetMode.AutoReset)) {
                                            dontWait.WaitOne(300);
                                        }
                                        redraw();
                                    });
                                    t.Start();
                                }
                            }
                            else {
                                this.tryAgainToRenderCount = 0;
                            }
                        }
                    }
                    else {
                        //painting thread waiting for too long? wait longer ...
                        waitUntilCheckForNewPaintingStart += waitTime;
                        // Called on every timeout without a redraw request; the base version does
                        // nothing.
                        this.paintingIdleActions();
                    }
                }
                catch (Exception ex) {
                    // Errors are logged and the loop continues, so one failing cycle does not stop
                    // later redraws.
                    MethodBase mb = MethodInfo.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Debug, mb.DeclaringType.Name + ": " + mb.Name, ex);
                    this.renderingFinished.Set();
                }
            }
        }

        protected virtual void paintingIdleActions() {
        }

        /// <summary>
        /// Converts a position relative to the display into unit coordinates through the main
        /// viewing region.
        /// </summary>
        protected virtual PointF_2D getPositionInUnits(float relativePositionX, float relativePositionY) {
            return this.mainViewingRegion.transformToUnitCoordinates(new PointF_2D(relativePositionX, relativePositionY));
        }

    }

}
