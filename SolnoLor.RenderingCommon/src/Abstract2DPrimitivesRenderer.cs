/*
 * Wraps two sets of per-master-layer basic renderers for double buffering plus one back-buffer
 * renderer, and sends every add to whichever of these is currently selected. Callers fill the
 * preparing set and call swapPrimitivesLists so that set becomes the one draw walks, while the
 * next frame is prepared in the other. A back buffer is set up by createNewBackBuffer or
 * activateExistingBackBuffer, filled through add with ActivateAddingObjectsToBackBufferRenderer
 * switched on, and captured by renderBackbuffer into a dictionary keyed by id. Image memory is
 * tracked from byte counts that the abstract members report, and public operations lock on the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;

namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// This is an abstraction an implementation of an I2DPrimitivesRenderer, by using two instances of an
    /// implementation of AbstractBasic2DPrimitivesRenderer and supporting different other rendering purposes 
    /// such as rendering master layers or backbuffer to backbuffer rendering.
    /// </summary>
    public abstract class Abstract2DPrimitivesRenderer : IMusicSheetRenderer, IMasterLayerSupportedRenderer, ICanvasRenderer, IDoubleBufferedRenderer, IBackBufferSupportedRenderer, I2DPrimitivesRenderer
    {
        /// <summary>
        /// The two lists start empty. A subclass must fill each one with a basic renderer per
        /// master layer before calling initialize, because the MasterLayer setter indexes into the
        /// preparing list.
        /// </summary>
        protected Abstract2DPrimitivesRenderer(IFontManager textMeasuringHelper = null, int numMastLayers = 1, int numberOfVerticalLayers = 1)
        {
            this.textMeasuringHelper = textMeasuringHelper;
            this.numMastLayers = numMastLayers;
            this.numberOfVerticalLayers = numberOfVerticalLayers;

            for (int i = 0; i < 2; i++)
            {
                doubledMasterLayerRenderers[i] = new List<AbstractBasic2DPrimitivesRenderer>();
            }
        }

        #region Primitive Rendering

        public bool BackBufferInterpolationMode { get; set; }

        // Masterlayers
        protected List<AbstractBasic2DPrimitivesRenderer>[] doubledMasterLayerRenderers = new List<AbstractBasic2DPrimitivesRenderer>[2];

        // for double buffering
        protected int currentMasterLayer = 0;
        /// <summary>
        /// At start, index 1 is drawn and index 0 receives new primitives; swapPrimitivesLists
        /// toggles both, so the two indices always differ.
        /// </summary>
        protected int curRenderIdx = 1;
        protected int curPrepIdx = 0;

        protected readonly int numberOfVerticalLayers;
        protected int numMastLayers = 1;

        protected AbstractBasic2DPrimitivesRenderer backBufferRenderer;
        /// <summary>
        /// Basic renderer at the current master layer in the preparing set; setClippingRect writes
        /// to it.
        /// </summary>
        private AbstractBasic2DPrimitivesRenderer preparingWindowRenderer;
        /// <summary>
        /// Target of add: either backBufferRenderer or preparingWindowRenderer, depending on
        /// renderToBackBufferRenderer.
        /// </summary>
        private AbstractBasic2DPrimitivesRenderer rendererForAddingPrimitives;
        private bool renderToBackBufferRenderer = false;

        /// <summary>
        /// Using this delegeate the current masterlayer can be set. The masterlayers allow to render canvas'es by only changing the moving parts of the rendering canvas.
        /// </summary>
        public int MasterLayer
        {
            get
            {
                return currentMasterLayer;
            }
            set
            {
                // A value outside the preparing list's range throws from the List indexer. While
                // back-buffer adding is on, the target of add is left alone, so primitives keep
                // going to the back buffer.
                lock (this)
                {
                    currentMasterLayer = value;

                    preparingWindowRenderer = doubledMasterLayerRenderers[curPrepIdx][currentMasterLayer];
                    if (!renderToBackBufferRenderer)
                    {
                        rendererForAddingPrimitives = preparingWindowRenderer;
                    }
                }
            }
        }

        public bool ActivateAddingObjectsToBackBufferRenderer
        {
            set
            {
                // Switching off restores preparingWindowRenderer, so a master layer chosen while
                // back-buffer adding was on takes effect at this point.
                lock (this)
                {
                    renderToBackBufferRenderer = value;

                    if (renderToBackBufferRenderer)
                    {
                        rendererForAddingPrimitives = backBufferRenderer;
                    }
                    else
                    {
                        rendererForAddingPrimitives = preparingWindowRenderer;
                    }
                }
            }
        }

        public int NumMasterLayers
        {
            get
            {
                return numMastLayers;
            }
        }

        public virtual void freeMemory()
        {
            lock (this)
            {
                removeAllBackBuffers();
            }
        }

        public abstract long MaximumAvailableImageMemoryInBytes { get; }

        /// <summary>
        /// The private setter keeps this between zero and MaximumAvailableImageMemoryInBytes.
        /// </summary>
        private long currentlyUsedImageMemoryInBytes = 0;
        public long CurrentlyUsedImageMemoryInBytes
        {
            get
            {
                return currentlyUsedImageMemoryInBytes;
            }
            private set
            {
                // Example with a maximum of 100 bytes: a count of 90 plus 30 is stored as 100, and
                // 20 minus 50 is stored as 0.
                currentlyUsedImageMemoryInBytes = Math.Max(0, Math.Min(MaximumAvailableImageMemoryInBytes, value));
            }
        }

        public float RelativeImageMemoryUsage
        {
            get
            {
                // Float division, so a maximum of zero gives infinity or NaN rather than an
                // exception.
                return (float)CurrentlyUsedImageMemoryInBytes / MaximumAvailableImageMemoryInBytes;
            }
        }

        public abstract void prepareDrawing();

        /// <summary>
        /// Runs the back-buffer renderer's prepare, draw and finalize cycle, then in the inner
        /// finally captures the image and stores it under backbufferInProgressId, replacing any
        /// entry with that id, and clears the queued primitives so the next back buffer starts
        /// empty. This is the only place an image enters the dictionary, so a newly created buffer
        /// is not reported by hasBackBufferImageForId until this has run. Errors are logged and not
        /// rethrown, and the completion event is set on every path.
        /// </summary>
        public virtual void renderBackbuffer()
        {
            lock (this)
            {
                try
                {
                    backBufferRenderer.prepareDrawing();
                    try
                    {
                        backBufferRenderer.draw();
                    }
                    finally
                    {
                        backBufferRenderer.finalizeDrawing();

                        BackBuffer buffer = getBackBufferImage();
                        int backbufferId = backbufferInProgressId;
                        if (backbuffers.ContainsKey(backbufferId))
                        {
                            backbuffers[backbufferId] = buffer;
                        }
                        else
                        {
                            backbuffers.Add(backbufferId, buffer);
                        }

                        backBufferRenderer.clear();
                    }
                }
                catch (Exception e)
                {
                    MethodBase method = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), e);
                }
                finally
                {
                    backbufferCompleted.Set();
                }
            }
        }

        /// <summary>
        /// Sets the clipping rectangle for the background. 2D Clipping. X-Y Coordinates in Units, Width-Height in Units.
        /// </summary>
        public virtual void setClippingRect(RectangleF_2D clippingRect)
        {
            lock (this)
            {
                // Only the preparing renderer of the current master layer gets the rectangle; it
                // is applied when draw reaches that renderer after a swap.
                preparingWindowRenderer.ClipRectangle = clippingRect;
            }
        }

        public abstract void finalizeDrawing();

        public void add(IRenderable renderObject, int layer)
        {
            lock (this)
            {
                // The layer index goes straight to the basic renderer, which throws for an index
                // outside its layer count.
                rendererForAddingPrimitives.add(renderObject, layer);
            }
        }

        public void draw()
        {
            lock (this)
            {
                // Each master-layer renderer of the render set is drawn in list order, with its
                // own clip rectangle applied only around its own draw.
                foreach (AbstractBasic2DPrimitivesRenderer renderEngine in doubledMasterLayerRenderers[curRenderIdx])
                {
                    renderEngine.applyClippingRect();
                    renderEngine.draw();
                    renderEngine.removeClippingRect();
                }
            }
        }

        public void swapPrimitivesLists()
        {
            lock (this)
            {
                // Example: with render 1 and prep 0, one call gives render 0 and prep 1, so what
                // was just prepared is drawn and the set drawn before is cleared to take the next
                // frame.
                curRenderIdx = (curRenderIdx + 1) % 2;
                curPrepIdx = (curPrepIdx + 1) % 2;

                foreach (AbstractBasic2DPrimitivesRenderer renderEngine in doubledMasterLayerRenderers[curPrepIdx])
                {
                    renderEngine.clear();
                }

                // Re-bound because the preparing set changed; the master layer index carries over.
                preparingWindowRenderer = doubledMasterLayerRenderers[curPrepIdx][currentMasterLayer];
                if (!renderToBackBufferRenderer)
                {
                    rendererForAddingPrimitives = preparingWindowRenderer;
                }
            }
        }

        #endregion Primitive Rendering

        #region BackBuffers

        /// <summary>
        /// Starts signalled and resets automatically: createNewBackBuffer and
        /// activateExistingBackBuffer consume the signal with WaitOne, and each of them and
        /// renderBackbuffer set it again in a finally block.
        /// </summary>
        private EventWaitHandle backbufferCompleted = new EventWaitHandle(true, EventResetMode.AutoReset);
        protected int renderCountSinceLastBackbufferDispose = 0;
        /// <summary>
        /// Id under which renderBackbuffer stores its captured image; -1 until createNewBackBuffer
        /// or activateExistingBackBuffer sets it.
        /// </summary>
        protected int backbufferInProgressId = -1;

        protected Dictionary<int, BackBuffer> backbuffers = new Dictionary<int, BackBuffer>();
        /// <summary>
        /// An unknown id throws KeyNotFoundException from the dictionary indexer;
        /// hasBackBufferImageForId can be checked first.
        /// </summary>
        public BackBuffer getBackbufferImage(int Id)
        {
            lock (this)
            {
                return backbuffers[Id];
            }
        }

        /// <summary>
        /// After any old image under this id is released, the subclass creates the new image and
        /// returns its size in bytes, which is added to the used memory. The dictionary entry for
        /// the id is written only later by renderBackbuffer. Out-of-memory failures are logged and
        /// rethrown.
        /// </summary>
        public void createNewBackBuffer(int backBufferImageId, int imageWidth, int imageHeight)
        {
            lock (this)
            {
                backbufferCompleted.WaitOne();

                backbufferInProgressId = backBufferImageId;
                try
                {
                    if (backbuffers.ContainsKey(backBufferImageId))
                    {
                        BackBuffer backbuffer = backbuffers[backBufferImageId];
                        // The old image is disposed and removed before a new one is made, and its
                        // bytes are subtracted from the used memory count here.
                        CurrentlyUsedImageMemoryInBytes -= disposeBackbuffer(backbuffer);
                        backbuffers.Remove(backBufferImageId);
                    }

                    CurrentlyUsedImageMemoryInBytes += createBackBufferImageBasicRenderer(backBufferImageId, imageWidth, imageHeight);

                    backBufferRenderer.clear();
                }
                catch (OutOfMemoryException oome)
                {
                    MethodBase method = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), oome);
                    throw;
                }
                finally
                {
                    backbufferCompleted.Set();
                }
            }
        }

        public bool activateExistingBackBuffer(int backBufferImageId)
        {
            lock (this)
            {
                backbufferCompleted.WaitOne();
                backbufferInProgressId = backBufferImageId;
                try
                {
                    // The subclass's result is returned unchanged; the renderer is cleared in
                    // either case so primitives queued earlier do not end up in this image.
                    bool result = prepareExistingBackBufferImage(backBufferImageId);
                    backBufferRenderer.clear();
                    return result;
                }
                catch (OutOfMemoryException oome)
                {
                    MethodBase method = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Error, string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), oome);
                    throw;
                }
                finally
                {
                    backbufferCompleted.Set();
                }
            }
        }

        public bool hasBackBufferImageForId(int backBufferImageID)
        {
            lock (this)
            {
                return backbuffers.ContainsKey(backBufferImageID);
            }
        }

        public void freeBackBufferImage(int backBufferImageID)
        {
            lock (this)
            {
                // The nested lock taken by hasBackBufferImageForId is allowed because Monitor
                // locks are reentrant; an unknown id does nothing.
                if (hasBackBufferImageForId(backBufferImageID))
                {
                    CurrentlyUsedImageMemoryInBytes -= disposeBackbuffer(backbuffers[backBufferImageID]);
                    backbuffers.Remove(backBufferImageID);
                }
            }
        }

        public void removeAllBackBuffers()
        {
            lock (this)
            {
                // Every entry is disposed during the loop and all are removed afterwards by one
                // Clear, since removing from a Dictionary while enumerating it throws.
                foreach (var pair in backbuffers)
                {
                    CurrentlyUsedImageMemoryInBytes -= disposeBackbuffer(pair.Value);
                }

                backbuffers.Clear();
            }
        }

        /// <summary>
        /// Disposes first, then returns the byte count that freeBackbuffer reports, which callers
        /// subtract from the used memory.
        /// </summary>
        private long disposeBackbuffer(BackBuffer backbuffer)
        {
            backbuffer.dispose();
            return freeBackbuffer(backbuffer);
        }

        protected abstract long createBackBufferImageBasicRenderer(int backBufferImageId, int imageWidth, int imageHeight);

        protected abstract bool prepareExistingBackBufferImage(int backBufferImageId);

        protected abstract BackBuffer getBackBufferImage();

        protected abstract long freeBackbuffer(BackBuffer backbuffer);

        #endregion BackBuffers

        /// <summary>
        /// Order matters: setting MasterLayer binds preparingWindowRenderer, and switching
        /// back-buffer adding off then points add at it. List index 0 of the preparing set needs at
        /// least one renderer.
        /// </summary>
        protected void initialize()
        {
            MasterLayer = 0;
            ActivateAddingObjectsToBackBufferRenderer = false;
        }

        public bool initialized;

        public abstract I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height);

        #region TextMeasuring

        protected IFontManager textMeasuringHelper;

        public abstract float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style);

        #endregion TextMeasuring

        public abstract void Dispose();
    }
}
