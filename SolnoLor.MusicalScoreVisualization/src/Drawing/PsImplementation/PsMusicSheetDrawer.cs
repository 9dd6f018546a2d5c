/*
 * Draws a graphical music sheet through an ICanvasRenderer. Each music system is drawn into its
 * own off-screen back buffer, keyed by the system's UniqueId, and that buffer image is then placed
 * on screen at layer 6. For each system, prepareSystemImage either redraws the whole image
 * (activateSystemRendering, the inherited component drawing, then deactivateSystemRendering) or
 * repaints only the objects queued in ObjectsToRedraw. While a buffer is active,
 * activeDrawingRegion points at systemDrawingRegion, so every unit-to-pixel transform lands in
 * buffer coordinates; it must be switched back to the main region afterwards. Glyphs, labels and
 * filled rectangles are turned into bitmaps once, kept in three caches and reused as BackBuffer
 * images. Image memory is kept under half of the renderer's maximum by freeing the third of cached
 * systems that lie farthest from the viewport's vertical middle.
 */
using MusicalScore.Enums;
using MusicalScore.VoiceData;
using SolnoLor.Common;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.Indicator;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Rendering;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.StaffLineElements;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.RenderingCommon.Graphical2DPrimitives;
using static SolnoLor.RenderingCommon.Graphical2DPrimitives.MultiPointGeometry2D;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SolnoLor.MusicalScoreVisualization.Drawing.PsImplementation
{
    /// <summary>
    /// Every draw call here ends in renderer.add with a layer number. Points are converted through
    /// activeDrawingRegion. That is the main viewport region except between activateSystemRendering
    /// and deactivateSystemRendering, when it is the system region that maps one system's rectangle
    /// onto that system's back buffer.
    /// </summary>
    public class PsMusicSheetDrawer : MusicSheetDrawer, IMusicSheetDrawer
    {
        /// <summary>
        /// Region of the visible viewport. It is set through the ScreenViewingRegion property and
        /// made active again after each system buffer is finished. While it is null,
        /// calcSystemDistanceToCurrentScreenRegion returns 0 for every system.
        /// </summary>
        protected ScreenViewingRegion mainDrawingRegion = null;
        /// <summary>
        /// One region object serves every system buffer. activateSystemRendering overwrites its
        /// pixel size, unit width and upper-left position each time, so only one system can be
        /// drawn into a buffer at once.
        /// </summary>
        protected ScreenViewingRegion systemDrawingRegion = null;

        protected readonly FontInfo fontInfo;
        /// <summary>
        /// Glyph bitmaps keyed by symbol, drawing style and scaling factor, built on the first
        /// request by calculateBitmapForSymbol. The key holds no zoom or unit-to-pixel scale, so an
        /// entry keeps the pixel size it was built with until disposeAllBackbuffers empties the
        /// cache.
        /// </summary>
        private CascadedDictionary<MusicSymbol, MusicSymbolDrawingStyle, float, object> musicSymbolBitmapDict;
        /// <summary>
        /// Label bitmaps keyed by the Label instance. renderLabel fills this cache and reuses a
        /// stored bitmap even when later calls pass a different bitmap width or height for the same
        /// Label.
        /// </summary>
        private Dictionary<Label, object> labelBitmapDict;
        /// <summary>
        /// Filled-rectangle bitmaps keyed by width, height and style id, so all rectangles of equal
        /// size and style share one bitmap.
        /// </summary>
        private CascadedDictionary<float, float, int, object> rectangleBitmapDict;

        /// <summary>
        /// Computes the scroll indicator's pixel position and size from the viewport and page
        /// values given by drawScrollIndicator.
        /// </summary>
        private ScrollIndicator scrollIndicator;
        /// <summary>
        /// Holds the indicator's bitmap once it has been drawn. It stays null until the first
        /// drawScrollIndicator call and is rebuilt only when calculateSize reports a resize.
        /// </summary>
        private BackBuffer scrollIndicatorbackbuffer;

        /// <summary>
        /// One entry per system that has passed through prepareSystemImage. getOldestSystems sorts
        /// this list and removes entries from its front when it picks which system images to free.
        /// </summary>
        private List<SystemUsageLink> systemUsageList = new List<SystemUsageLink>();
        /// <summary>
        /// Marks a system as holding a cached image and records how far it lies from the viewport.
        /// CompareTo is reversed, so List.Sort puts the largest RelevanceDistance first. For
        /// example, distances 2, 9 and 5 sort to 9, 5, 2, which puts the farthest systems at the
        /// front of the list.
        /// </summary>
        protected class SystemUsageLink : IComparable<SystemUsageLink>
        {
            /// <summary>
            /// Holds system.Id. getOldestSystems and freeMemoryOfUnusedSystemImages also use it as
            /// an index into the first page's MusicSystems list.
            /// </summary>
            public int Id;
            /// <summary>
            /// Vertical distance in units between the system's middle and the viewport's middle. It
            /// is refreshed only in getOldestSystems and stays 0 until then.
            /// </summary>
            public float RelevanceDistance;

            #region IComparable Members

            /// <summary>
            /// Returns 1 when this link is nearer than other and -1 when it is farther, the reverse
            /// of ascending order, so sorting yields descending distance.
            /// </summary>
            public int CompareTo(SystemUsageLink other)
            {
                if (RelevanceDistance < other.RelevanceDistance)
                {
                    return 1;
                }
                else if (RelevanceDistance > other.RelevanceDistance)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }

            #endregion
        }

        private enum DrawingObject
        {
            VerticalSlider
        }

        /// <summary>
        /// Counts OutOfMemoryExceptions in a row inside activateSystemRendering. Any successful
        /// buffer activation resets it to 0. From the seventh failure in a row onward, every back
        /// buffer is removed.
        /// </summary>
        private int outOfMemoryCount = 0;

        /// <summary>
        /// The caches start empty and are filled lazily on the first lookup of each key. The scroll
        /// indicator buffer starts null, so the first drawScrollIndicator call builds its bitmap.
        /// </summary>
        public PsMusicSheetDrawer(
            ISolnoLorPlaybackClient solnoLorClient,
            ICanvasRenderer renderer,
            ITextMeasurer textMeasurer,
            FontInfo fontInfo, 
            bool isPreviewImageDrawer = false, 
            bool hasSoundOutput = true)
            : 
            base(solnoLorClient, renderer, textMeasurer, fontInfo, isPreviewImageDrawer, hasSoundOutput)
        {
            this.fontInfo = fontInfo;
            // The delegate passed here is the cache's value factory: getValue calls it with the
            // three key parts whenever that combination is not stored yet.
            musicSymbolBitmapDict = new CascadedDictionary<MusicSymbol, MusicSymbolDrawingStyle, float, object>(
                calculateBitmapForSymbol);

            rectangleBitmapDict = new CascadedDictionary<float, float, int, object>(
                base.calculateBitmapForRectangle);

            labelBitmapDict = new Dictionary<Label, object>();

            scrollIndicator = new ScrollIndicator();

            scrollIndicatorbackbuffer = null;
        }

        /// <summary>
        /// Swaps only the target renderer. The bitmap caches, the usage list and the indicator
        /// bitmap are left as they are.
        /// </summary>
        public void setRenderer(ICanvasRenderer renderer)
        {
            this.renderer = renderer;
        }

        /// <summary>
        /// Setting a region makes it both the main and the active region. systemDrawingRegion is
        /// created only on the first assignment, from the pixel size and unit width of that region.
        /// Its values are replaced for every system in activateSystemRendering anyway.
        /// </summary>
        public override ScreenViewingRegion ScreenViewingRegion
        {
            set
            {
                mainDrawingRegion = value;
                activeDrawingRegion = mainDrawingRegion;
                if (systemDrawingRegion == null)
                {
                    systemDrawingRegion = new ScreenViewingRegion(mainDrawingRegion.DisplaySizeInPixel, mainDrawingRegion.WidthInUnits);
                }
            }
        }

        /// <summary>
        /// Runs under lock(this) so cache clearing does not interleave with another caller locking
        /// the same drawer. Each cached bitmap is wrapped in a throwaway BackBuffer only so that
        /// its dispose can release the bitmap. After the caches are cleared, all renderer back
        /// buffers are removed, so every system image and glyph is rebuilt on its next draw.
        /// </summary>
        public override void disposeAllBackbuffers()
        {
            lock (this)
            {
                base.disposeAllBackbuffers();

                foreach (Object o in musicSymbolBitmapDict.Values)
                {
                    new BackBuffer(o, null, false, 1, new RectangleF_2D(), true).dispose();
                }
                musicSymbolBitmapDict.clear();

                foreach (Object o in labelBitmapDict.Values)
                {
                    new BackBuffer(o, null, false, 1, new RectangleF_2D(), true).dispose();
                }
                labelBitmapDict.Clear();

                foreach (Object o in rectangleBitmapDict.Values)
                {
                    new BackBuffer(o, null, false, 1, new RectangleF_2D(), true).dispose();
                }
                rectangleBitmapDict.clear();

                renderer.removeAllBackBuffers();
            }
        }

        /// <summary>
        /// Adds a full-width bar lineHeight pixels tall at the bottom of the region, using fill
        /// style 12 on layer 7. Pixels per relative unit come from dispSizeInPix divided by
        /// relDispSize. For example, with relDispPos.Y = 0.5, relDispSize.Height = 0.5 and a pixel
        /// height of 800, the scale is 1600 and the bar's top is at (0.5 + 0.5) × 1600 − 5 = 1595
        /// for a 5 pixel line.
        /// </summary>
        protected void renderSplitScreenLine(
            PointF_2D relDispPos,
            SizeF_2D dispSizeInPix,
            SizeF_2D relDispSize,
            float lineHeight)
        {
            renderer.add(new Rectangle2D(
                                relDispPos.X * (dispSizeInPix.Width / relDispSize.Width),
                                (relDispPos.Y + relDispSize.Height) *
                                    (dispSizeInPix.Height / relDispSize.Height) - lineHeight,
                                dispSizeInPix.Width, lineHeight, 12),
                        7);
        }

        #region MusicSheetDrawer methods

        /// <summary>
        /// Rectangles are drawn as cached bitmaps placed at the rectangle's own bounds. A zero or
        /// negative width or height is logged as a warning and nothing is added to the renderer.
        /// </summary>
        protected override void renderRectangle(RectangleF_2D rectangle, int layer, int styleId)
        {
            if (rectangle.Width <= 0 || rectangle.Height <= 0)
            {
                Logger.DefaultLogger.logError(
                    LogLevel.Warning,
                    "renderRectangle",
                    "Rectangle with zero or negative length!");
            }
            else
            {
                object bitmap = rectangleBitmapDict.getValue(rectangle.Width, rectangle.Height, styleId);
                BackBuffer backbuffer = new BackBuffer(
                    bitmap, null, false, 1, rectangle, true);
                renderer.add(backbuffer, layer);
            }
        }

        /// <summary>
        /// Every system, whether new or already cached, goes through renderSystemToScreen, which
        /// decides between a full redraw and a partial one.
        /// </summary>
        protected override void drawMusicSystem(MusicSystem system)
        {
            renderSystemToScreen(system);
        }

        /// <summary>
        /// Returns the system's absolute area in units, enlarged so that elements reaching slightly
        /// past the borders still land inside the buffer. Its top edge is snapped to a whole screen
        /// pixel.
        /// </summary>
        protected override RectangleF_2D getSystemAbsBoundingRect(MusicSystem system)
        {
            RectangleF_2D systemBorders = system.PositionAndShape.BoundingRectangle;
            // The margin adds 1 unit on the left and top, 6 units to the width and 2 units to the
            // height. For example, a 100 × 20 system at (10, 40) with zero left and top borders
            // gives (9, 39, 106, 22).
            RectangleF_2D absBoundingRect = new RectangleF_2D(
                system.PositionAndShape.AbsolutePosition.X + system.PositionAndShape.BorderLeft - 1,
                system.PositionAndShape.AbsolutePosition.Y + system.PositionAndShape.BorderTop - 1,
                systemBorders.Width + 6,
                systemBorders.Height + 2);
            // Slightly enlarge the music system in order to render music elements partially painted outside its borders

            // round so that absBoundingRect starts at full unit coordinate
            int screenOffset = (int)Math.Round(activeDrawingRegion.transformLengthYToScreenCoordinates(absBoundingRect.Y));
            // transform back to relative units
            absBoundingRect.Y = activeDrawingRegion.transformLengthYToUnitCoordinates(screenOffset);
            // The Y coordinate now maps to a whole pixel. For example, with 10 pixels per unit, Y
            // = 37.25 becomes 372.5 px. Math.Round rounds halves to even, giving 372, so Y becomes
            // 37.2.
            return absBoundingRect;
        }

        /// <summary>
        /// Draws nothing when SplitScreenLineColor is -1 or below. Otherwise it draws a 5 pixel bar
        /// using the active region's relative position and size.
        /// </summary>
        protected override void drawSplitScreenLine()
        {
            if (SplitScreenLineColor > -1)
            {
                float lineHeight = 5;

                PointF_2D relDispPos = activeDrawingRegion.RelativeDisplayPosition;
                SizeF_2D relDispSize = activeDrawingRegion.RelativeDisplaySize;
                SizeF_2D dispSizeInPix = activeDrawingRegion.RegionSizeInPixel;

                renderSplitScreenLine(relDispPos, dispSizeInPix, relDispSize, lineHeight);
            }
        }

        /// <summary>
        /// Makes sure the system's buffer image is current, then places it on screen at layer 6.
        /// Any exception, from preparing or from fetching the image, is logged as a warning and the
        /// system is skipped for this pass.
        /// </summary>
        protected override void renderSystemToScreen(MusicSystem system)
        {
            try
            {
                RectangleF_2D systemBoundingBoxInPixels;
                prepareSystemImage(system, out systemBoundingBoxInPixels);

                // Add backbuffer image for the system beeing processed to the renderer
                BackBuffer systemimage = renderer.getBackbufferImage(system.UniqueId);
                // The on-screen target rectangle is recomputed on every call from the current
                // active region and written onto the reused buffer image object before it is
                // added.
                systemimage.rect = systemBoundingBoxInPixels;

                renderer.add(systemimage, 6);
            }
            catch (Exception ex)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning,
                    string.Format("{0}: {1}", method.DeclaringType.Name, method.Name),
                    ex);
            }
        }

        /// <summary>
        /// Returns true when a full redraw was attempted and false when only queued objects were
        /// repainted or nothing was needed. systemBoundingBoxInPixels is always set, so callers can
        /// place the image even when nothing was redrawn.
        /// </summary>
        public bool prepareSystemImage(MusicSystem system, out RectangleF_2D systemBoundingBoxInPixels)
        {
            try
            {
                // A failure while tracking the system's usage is only logged. The drawing below
                // still runs, but that system may then be missing from the list used to pick
                // images to free.
                updateSystemUsageList(system);
            }
            catch (Exception ex)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning,
                    string.Format("{0}: {1}", method.DeclaringType.Name, method.Name),
                    ex);
            }

            // Absolute and relative bounding box
            RectangleF_2D absBoundingRectWithMargin = getSystemAbsBoundingRect(system);
            // Both rectangles are computed from the main region before any buffer is activated, so
            // they describe the system's place on the screen.
            systemBoundingBoxInPixels = getSytemBoundingBoxInPixels(absBoundingRectWithMargin);

            // Do we have to redraw the whole image?
            bool hasBackBufferImage = renderer.hasBackBufferImageForId(system.UniqueId);
            // A full redraw happens when no image exists for the UniqueId or the system is
            // flagged, and only if a region has been assigned. The flag is cleared before
            // activation, so if activation fails, the system is not retried until it is flagged
            // again or its image is gone.
            if ((!hasBackBufferImage || system.NeedsToBeRedrawn) && activeDrawingRegion != null)
            {
                system.NeedsToBeRedrawn = false;
                bool success = activateSystemRendering(
                    system.UniqueId,
                    absBoundingRectWithMargin,
                    systemBoundingBoxInPixels, true);

                if (success)
                {
                    // Draw all system components
                    drawMusicSystemComponents((PsMusicSystem)system, systemBoundingBoxInPixels, absBoundingRectWithMargin);

                    // Called only after a successful activation. On failure,
                    // activateSystemRendering returns before switching the active region, so there
                    // is nothing to undo.
                    deactivateSystemRendering();
                }

                // True is returned even when activation failed and nothing was drawn.
                return true; //<- image redrawn
            }
            else
            {
                // system has to be redrawn because some symbols of the system were modified
                RedrawSystemObjectsIndividually(system, systemBoundingBoxInPixels, absBoundingRectWithMargin);
                // Returned both after an individual repaint and when the queue was empty.
                return false;
            }
        }

        /// <summary>
        /// Lets a caller ask whether rendering this system's image would stay under the memory
        /// budget, using the same bounding box prepareSystemImage would use.
        /// </summary>
        public bool enoughImageMemoryAvailable(MusicSystem system)
        {
            // Absolute and relative bounding box
            RectangleF_2D absBoundingRectWithMargin = getSystemAbsBoundingRect(system);
            RectangleF_2D systemBoundingBoxInPixels = getSytemBoundingBoxInPixels(absBoundingRectWithMargin);

            return enoughImageMemoryAvailable(systemBoundingBoxInPixels);
        }

        /// <summary>
        /// Draws the selection start marker on layer 3 with color 7: its vertical line as a
        /// rectangle, then each arrow as a filled polygon converted to screen coordinates.
        /// </summary>
        protected override void drawSelectionStartSymbol(MusicalScore.Graphical.Selection.SelectionStartSymbol symbol)
        {
            drawLineAsVerticalRectangle(symbol.LinePosX, symbol.LinePosY, symbol.LineHeight, symbol.LineWidth,
                                        3, 7);
            foreach (PointF_2D[] arrow in symbol.arrows)
            {
                PointF_2D[] transformedArrow = applyScreenTransformation(arrow);
                // create objects to be drawn
                Polygon2D polygon2D = new Polygon2D(transformedArrow, 7);
                int layer = 3;
                // draw objects
                renderer.add(polygon2D, layer);
            }
        }
        /// <summary>
        /// Draws the end marker like the start marker, plus one curved outline for each entry in
        /// arrowlines.
        /// </summary>
        protected override void drawSelectionEndSymbol(MusicalScore.Graphical.Selection.SelectionEndSymbol symbol)
        {
            drawLineAsVerticalRectangle(symbol.LinePosX, symbol.LinePosY, symbol.LineHeight, symbol.LineWidth,
                                        3, 7);

            foreach (PointF_2D[] arrow in symbol.arrows)
            {
                PointF_2D[] transformedArrow = applyScreenTransformation(arrow);
                renderer.add(new Polygon2D(transformedArrow, 7), 3);
            }

            // Each arrowline must hold at least eight points. Points 1 to 3 form one cubic curve
            // and points 6, 5, 4 the return curve, joined by straight edges through points 0 and
            // 7.
            foreach (PointF_2D[] arrowline in symbol.arrowlines)
            {
                PointF_2D[] transformedpts = new PointF_2D[8];
                PointF_2D abs = new PointF_2D();

                for (int i = 0; i < 8; i++)
                {
                    abs = arrowline[i];
                    transformedpts[i] = activeDrawingRegion.transformToScreenCoordinates(abs);
                }

                // Path: start at point 0, curve to point 3, edge to point 7, curve back to point
                // 4, then close at point 0. This gives a filled band between the two curves.
                IGeometryElement[] geoele = new IGeometryElement[5];
                geoele[0] = new MultiPointGeometry2D.LineElement(transformedpts[0]);
                geoele[1] = new MultiPointGeometry2D.BezierElement(transformedpts[1], transformedpts[2], transformedpts[3]);
                geoele[2] = new MultiPointGeometry2D.LineElement(transformedpts[7]);
                geoele[3] = new MultiPointGeometry2D.BezierElement(transformedpts[6], transformedpts[5], transformedpts[4]);
                geoele[4] = new MultiPointGeometry2D.LineElement(transformedpts[0]);

                // The path starts at point 0, is closed and filled with color 7, and goes to layer
                // 6, while the arrow heads above go to layer 3.
                MultiPointGeometry2D mpg = new MultiPointGeometry2D(transformedpts[0], geoele, true, true, 7);
                renderer.add(mpg, 6);
            }
        }

        /// <summary>
        /// Draws the scroll indicator on layer 3 over the screen, not into a system buffer. It
        /// returns at once when the sheet has no pages, because the bottom margin is read from the
        /// first page.
        /// </summary>
        protected override void drawScrollIndicator()
        {
            if (graphicalMusicSheet.MusicPages.Count == 0)
            {
                return;
            }

            // UnitToScreenTransforamtion is of the following form:
            //   [ px ]   [ a,  0,  0 ]   [ ux ]
            //   [ py ] = [ 0, -a,  0 ] * [ uy ]
            //                            [  1 ]
            // where the co-efficient 'a' is determined by the current unitToWindowScaleFactor and current _renderingScale.

            float unitViewingAreaHeight = activeDrawingRegion.ViewRegionInUnits.Height;
            // A viewport of zero or negative height in units gives no meaningful position, so
            // nothing is drawn.
            if (unitViewingAreaHeight > 0)
            {
                // Determine the indicator position
                float pageBottomMargin =
                    graphicalMusicSheet.MusicPages[0].PositionAndShape.BorderMarginBottom;
                float unitViewingAreaTop = activeDrawingRegion.UpperLeftPositionInUnits.Y;

                // The first argument is the region's top in display pixels: its relative Y times
                // the full display height.
                PointF_2D indicatorPos = scrollIndicator.calculatePositionInPixel(
                    activeDrawingRegion.RelativeDisplayPosition.Y * activeDrawingRegion.DisplaySizeInPixel.Height,
                    activeDrawingRegion.RegionSizeInPixel.Width,
                    activeDrawingRegion.RegionSizeInPixel.Height,
                    unitViewingAreaHeight,
                    pageBottomMargin,
                    unitViewingAreaTop);

                // calculateSize is called on every pass. Its return value, not a size comparison
                // here, decides whether the bitmap is rebuilt.
                bool wasResized = scrollIndicator.calculateSize(
                    activeDrawingRegion.RegionSizeInPixel.Height,
                    unitViewingAreaHeight,
                    pageBottomMargin);

                if (scrollIndicatorbackbuffer == null || wasResized)
                {
                    MultiPointGeometry2D precalculatedRectangle = scrollIndicator.draw();

                    // The bitmap gets one extra pixel before truncation so a fractional size is
                    // not clipped. For example, a width of 7.4 px becomes (int)8.4 = 8.
                    I2DPrimitivesToBitmapRenderer tempRenderer =
                        createBitmapRenderer(
                                (int)(scrollIndicator.SizeInPixel.Width + 1),
                                (int)(scrollIndicator.SizeInPixel.Height + 1)
                        );
                    tempRenderer.add(precalculatedRectangle, 0);
                    object bitmap = tempRenderer.draw();

                    scrollIndicatorbackbuffer = new BackBuffer(
                        bitmap,
                        null,
                        false,
                        1,
                        new RectangleF_2D(),
                        true);
                }

                // The indicator is drawn only while its height is below 80 percent of the display
                // height. For example, on a 600 pixel display it must be under 480 pixels.
                if (scrollIndicator.SizeInPixel.Height < 0.8 * activeDrawingRegion.DisplaySizeInPixel.Height)
                {
                    // The position is truncated to whole pixels and the size uses the same
                    // plus-one rounding as the bitmap, so the image is not resampled.
                    RectangleF_2D rect = new RectangleF_2D(
                        (float)(int)indicatorPos.X,
                        (float)(int)indicatorPos.Y,
                        (float)((int)(scrollIndicator.SizeInPixel.Width + 1)),
                        (float)((int)(scrollIndicator.SizeInPixel.Height + 1)));
                    scrollIndicatorbackbuffer.rect = rect;

                    renderer.add(scrollIndicatorbackbuffer, 3);
                }
            }
        }

        /// <summary>
        /// Adds the system to the usage list if no entry with the same Id exists, using a linear
        /// search. The distance of a new entry starts at 0 and is set only in getOldestSystems.
        /// </summary>
        protected void updateSystemUsageList(MusicSystem system)
        {
            SystemUsageLink currentLink = null;

            // Search elements if there is already in the list
            foreach (SystemUsageLink link in systemUsageList)
            {
                if (system.Id == link.Id)
                {
                    currentLink = link;
                    break;
                }
            }
            

            if (currentLink == null)
            {
                // System wasn't in the list --> add it
                currentLink = new SystemUsageLink();
                currentLink.Id = system.Id;
                systemUsageList.Add(currentLink);
            }
        }

        /// <summary>
        /// Estimates 4 bytes per pixel for the new image and allows it while total use stays under
        /// 50 percent. For example, a 1000 × 200 box adds 800,000 bytes; with a maximum of
        /// 10,000,000 and 4,000,000 already used, that is 48 percent and passes, while 4,300,000
        /// used gives 51 percent and fails.
        /// </summary>
        private bool enoughImageMemoryAvailable(RectangleF_2D systemBoundingBoxInPixels)
        {
            float usedMemory = renderer.CurrentlyUsedImageMemoryInBytes +
                                4 * systemBoundingBoxInPixels.Width * systemBoundingBoxInPixels.Height;
            double usedMemoryInPercent = (double)usedMemory / renderer.MaximumAvailableImageMemoryInBytes;
            return usedMemoryInPercent < 0.5;
        }

        /// <summary>
        /// Repaints only the queued objects on top of the system's existing image instead of
        /// clearing it. Supported objects are pitched note heads and staff-line activity symbols;
        /// other object types in the queue are skipped but still removed.
        /// </summary>
        private void RedrawSystemObjectsIndividually(MusicSystem system, RectangleF_2D systemBoundingBoxInPixels, RectangleF_2D absBoundingRectWithMargin)
        {
            // The queue is locked for the whole repaint, so objects added from elsewhere under the
            // same lock wait until the queue has been drawn and cleared.
            lock (system.ObjectsToRedraw)
            {
                if(system.ObjectsToRedraw.Count == 0)
                {
                    return;
                }

                // Passing false asks to reuse the existing image, so everything not repainted here
                // stays as it was.
                bool success = activateSystemRendering(system.UniqueId, absBoundingRectWithMargin, systemBoundingBoxInPixels, false);
                // Returning inside the lock skips the Clear call, so the queued objects remain and
                // are tried again on the next pass.
                if (!success) return;

                foreach (object o in system.ObjectsToRedraw)
                {
                    // Only the note head is drawn again. Stems, beams and dots are not. A note
                    // without a Pitch is skipped.
                    if (o is PsGraphicalNote)
                    {
                        PsGraphicalNote gn = (PsGraphicalNote)o;
                        if (gn.SourceNote.Pitch != null)
                        {
                            drawNoteHead(gn, gn.scaleFactor);
                        }
                    }
                    else if (o is StaffLineActivitySymbol)
                    {
                        StaffLineActivitySymbol sa = (StaffLineActivitySymbol)o;
                        StaffLine staffLine = sa.ParentStaffLine;

                        // Before the symbol itself, a short horizontal bar is drawn from 3.5 to
                        // 1.5 units left of the system's start, 2 units below the staff line's
                        // top, 2 units thick with color 14, which paints over that spot.
                        float x0 = staffLine.ParentMusicSystem.PositionAndShape.AbsolutePosition.X;
                        float y0 = staffLine.PositionAndShape.AbsolutePosition.Y + 2f;
                        drawLineAsHorizontalRectangle(new GraphicalLine(new PointF_2D(x0 - 3.5f, y0), new PointF_2D(x0 - 1.5f, y0)
                                                             , 2f, 14), 6);

                        drawStaffLineActivitySymbol(staffLine);
                    }
                }
                // Cleared only after every object was drawn, still under the lock.
                system.ObjectsToRedraw.Clear();
            }
            // Runs after the lock is released; it is reached only when activation succeeded.
            deactivateSystemRendering();
        }

        /// <summary>
        /// Readies a back buffer of the system's pixel size and switches drawing into it. On false,
        /// nothing was activated and the active region is unchanged. When createNewClearedImage is
        /// false and an image exists, the old contents are kept; otherwise a new buffer is created.
        /// </summary>
        protected override bool activateSystemRendering(
            int systemId,
            RectangleF_2D absBoundingRect,
            RectangleF_2D systemBoundingBoxInPixels,
            bool createNewClearedImage)
        {
            // Rounded with Math.Round, so for example 812.5 px becomes 812 (halves go to even).
            int width = (int)Math.Round(systemBoundingBoxInPixels.Width);
            int height = (int)Math.Round(systemBoundingBoxInPixels.Height);
           

            // Create new BackBuffer with the right dimensions
            try
            {
                // Memory is freed before allocating, so the new buffer is less likely to push
                // image use past the budget.
                if (!enoughImageMemoryAvailable(systemBoundingBoxInPixels))
                {
                    freeMemoryOfUnusedSystemImages();
                }

                if (!createNewClearedImage && renderer.hasBackBufferImageForId(systemId))
                {
                    // If the existing buffer cannot be activated, a new one with the current size
                    // is created, losing the old contents.
                    bool activated = renderer.activateExistingBackBuffer(systemId);
                    if(!activated)
                    {
                        renderer.createNewBackBuffer(systemId, width, height);
                    }
                }
                else
                {
                    renderer.createNewBackBuffer(systemId, width, height);
                }

                // Reached only when no exception occurred, so the failure count counts consecutive
                // failures.
                outOfMemoryCount = 0;
            }
            catch (System.OutOfMemoryException OOME)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                const string logMessage =
                    "received an OutOfMemoryException --> freeing oldest system images";
                Logger.DefaultLogger.logError(
                    LogLevel.MinorWarning, 
                    string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), 
                    logMessage, 
                    OOME);

                // The freeing runs in its own try so that a second failure here is logged instead
                // of escaping the method.
                try
                {
                    // Free memory
                    freeMemoryOfUnusedSystemImages();
                    outOfMemoryCount++;
                    // Counts 4 to 6 only free the farthest systems; from 7 onward every buffer is
                    // removed on each further failure until one activation succeeds.
                    if (outOfMemoryCount > 3)
                    {
                        if (outOfMemoryCount > 6)
                        {
                            renderer.removeAllBackBuffers();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.logError(
                        LogLevel.MinorWarning, 
                        string.Format("{0}: {1}", method.DeclaringType.Name, method.Name), 
                        "Error while freeing oldest system images", 
                        ex);
                }
                return false;
            }
            catch (Exception)
            {
                // Any other exception also frees the farthest system images and returns false. A
                // failure while freeing is logged and not rethrown.
                try
                {
                    freeMemoryOfUnusedSystemImages();
                }
                catch (Exception ex2)
                {
                    MethodBase method = MethodBase.GetCurrentMethod();
                    const string logMessage =
                        "received an OutOfMemoryException --> freeing oldest system images";
                    Logger.DefaultLogger.logError(
                        LogLevel.MinorWarning,
                        string.Format("{0}: {1}", method.DeclaringType.Name, method.Name),
                        logMessage,
                        ex2);
                }
                return false;
            }

            // From here until deactivateSystemRendering, objects added to the renderer go into the
            // active back buffer instead of onto the screen.
            renderer.ActivateAddingObjectsToBackBufferRenderer = true;


            // The region maps absBoundingRect onto the buffer's pixels. For example, 106 units
            // across 1060 pixels gives 10 pixels per unit, with the rectangle's upper-left corner
            // at pixel (0, 0).
            systemDrawingRegion.DisplaySizeInPixel = new SizeF_2D(width, height);
            systemDrawingRegion.WidthInUnits = absBoundingRect.Width;
            systemDrawingRegion.UpperLeftPositionInUnits = new PointF_2D(absBoundingRect.X, absBoundingRect.Y);

            // Switching the active region is what makes every later transform produce buffer
            // coordinates.
            activeDrawingRegion = systemDrawingRegion;
            return true;
        }

        /// <summary>
        /// Refreshes each link's distance to the viewport, sorts farthest first, then removes and
        /// returns the farthest third, but at least one. For example, 10 links free 3, and 2 links
        /// or 1 link free 1. An empty list returns an empty result.
        /// </summary>
        protected List<SystemUsageLink> getOldestSystems()
        {
            foreach (SystemUsageLink link in systemUsageList)
            {
                // Only links whose Id is a valid index into the first page's systems get a new
                // distance. Others keep their old value but are still sorted and may be picked.
                if (link.Id < graphicalMusicSheet.MusicPages[0].MusicSystems.Count)
                {
                    MusicSystem system = graphicalMusicSheet.MusicPages[0].MusicSystems[link.Id];

                    link.RelevanceDistance = calcSystemDistanceToCurrentScreenRegion(system);
                }
            }

            List<SystemUsageLink> oldestSystemsList = new List<SystemUsageLink>();
            if(systemUsageList.Count == 0)
            {
                return oldestSystemsList;
            }

            // The reversed CompareTo makes this a descending sort, so indices 0 to freeSystems − 1
            // are the farthest systems.
            systemUsageList.Sort();

            int freeSystems = Math.Max(1, systemUsageList.Count / 3);
            for (int i = 0; i < freeSystems; i++)
            {
                oldestSystemsList.Add(systemUsageList[i]);
            }

            // The picked links leave the list; updateSystemUsageList adds a system again the next
            // time it is prepared.
            systemUsageList.RemoveRange(0, freeSystems);

            return oldestSystemsList;
        }

        /// <summary>
        /// Measures the absolute vertical distance between the middles of the viewport and the
        /// system in units. For example, a viewport top of 100 and height of 40 gives 120; a system
        /// at Y 150 with height 20 gives 160; the result is 40.
        /// </summary>
        private float calcSystemDistanceToCurrentScreenRegion(MusicSystem system)
        {
            // Without a main region, every system gets distance 0, so the sort cannot tell them
            // apart.
            if (mainDrawingRegion == null) return 0;
            float vpMiddle = mainDrawingRegion.UpperLeftPositionInUnits.Y +
                            mainDrawingRegion.ViewRegionInUnits.Height / 2;

            float sysMiddle = system.PositionAndShape.AbsolutePosition.Y +
                            system.PositionAndShape.BoundingRectangle.Height / 2;
            return Math.Abs(vpMiddle - sysMiddle);
        }

        #endregion

        /// <summary>
        /// Frees the images picked by getOldestSystems. They must be drawn again, with a full
        /// redraw, the next time they are prepared.
        /// </summary>
        public void freeMemoryOfUnusedSystemImages()
        {
            List<SystemUsageLink> oldestSystems = getOldestSystems();
            foreach (SystemUsageLink link in oldestSystems)
            {
                // Images are kept under the system's UniqueId; the link holds its index on the first page.
                List<MusicSystem> systems = graphicalMusicSheet.MusicPages[0].MusicSystems;
                // Ids past the end of the first page's system list are skipped, and their images
                // are not freed here.
                if (link.Id < systems.Count) renderer.freeBackBufferImage(systems[link.Id].UniqueId);
            }
        }

        /// <summary>
        /// Deactivate the backbuffer for the current system rendering and activate the normal screen rendering context.
        /// </summary>
        private void deactivateSystemRendering()
        {
            // By now the current system is rendered into the correspinding backbuffer
            renderer.renderBackbuffer();
            // From here on, objects added to the renderer go to the screen again.
            renderer.ActivateAddingObjectsToBackBufferRenderer = false;

            // Restoring the main region makes later transforms produce screen coordinates again.
            activeDrawingRegion = mainDrawingRegion;
        }

        /// <summary>
        /// On OutOfMemoryException, logs the error, frees the farthest system images and tries once
        /// more. A second OutOfMemoryException is not caught and reaches the caller.
        /// </summary>
        protected override I2DPrimitivesToBitmapRenderer createBitmapRenderer(int width, int height)
        {
            try
            {
                return renderer.createBitmapRenderer(width, height);
            }
            catch (OutOfMemoryException exception)
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.Warning, 
                    string.Format("{0}: {1}", method.DeclaringType.Name, method.Name),
                    "Calling FreeMemoryOfUnusedSystemImages() and trying CreateBitmapRenderer again.", 
                    exception);
                freeMemoryOfUnusedSystemImages();
                // try another time
                return renderer.createBitmapRenderer(width, height);
            }

        }

        /// <summary>
        /// Draws one glyph into a bitmap whose height is the symbol's box height in pixels times
        /// scalingFactor, with the width following the box's aspect ratio. For example, a 1.2 × 1.0
        /// unit box at 10 px per unit and scale 1 gives a height of 10 px and a width of ceil(12) =
        /// 12 px.
        /// </summary>
        private object calculateBitmapForSymbol(MusicSymbol symbol, MusicSymbolDrawingStyle symbolStyle, float scalingFactor)
        {
            FontInfo.SymbolInfo si = fontInfo.getSymbolInfo(symbol);

            SizeF_2D symbolSize = si.BoundingBox;
            // The pixel scale comes from the current unit-to-screen transform when the bitmap is
            // built. The cache key does not include it, as noted at the cache field.
            float heightInPixels = transformLengthYToScreenCoordinates(symbolSize.Height) * scalingFactor;

            int imageWidth = (int)Math.Ceiling(
                                 (heightInPixels * symbolSize.Width / symbolSize.Height));
            int imageHeight = (int)Math.Ceiling(heightInPixels);
            I2DPrimitivesToBitmapRenderer r = createBitmapRenderer(imageWidth, imageHeight);
            r.add(new Text2D(si.Symbol,
                             0,
                             0,
                             heightInPixels,
                             TextAlignment.Left,
                             getSymbolColor(symbolStyle),
                             Fonts.SolnoLor,
                             FontStyles.Regular),
                  0);
            object bitmap = r.draw();
            return bitmap;
        }

        /// <summary>
        /// Same size and layout as calculateBitmapForSymbol, but the text color is given directly.
        /// drawSymbol calls this on every colored draw, and the result is not stored in any cache.
        /// </summary>
        private object calculateBitmapForSymbolColored(MusicSymbol symbol, MusicSymbolDrawingStyle symbolStyle, float scalingFactor, PSColor color)
        {
            FontInfo.SymbolInfo si = fontInfo.getSymbolInfo(symbol);

            SizeF_2D symbolSize = si.BoundingBox;
            float heightInPixels = transformLengthYToScreenCoordinates(symbolSize.Height) * scalingFactor;

            int imageWidth = (int)Math.Ceiling(
                                 (heightInPixels * symbolSize.Width / symbolSize.Height));
            int imageHeight = (int)Math.Ceiling(heightInPixels);
            I2DPrimitivesToBitmapRenderer r = createBitmapRenderer(imageWidth, imageHeight);
            r.add(new Text2D(si.Symbol,
                             0,
                             0,
                             heightInPixels,
                             TextAlignment.Left,
                             color,
                             Fonts.SolnoLor,
                             FontStyles.Regular),
                  0);
            object bitmap = r.draw();
            return bitmap;
        }

        /// <summary>
        /// Turns a drawing style into a text color. Normal, Clickable and any unlisted style are
        /// black; playback and listening symbols share one color; the three feedback styles and
        /// three debug styles each have their own ColorMapper entry.
        /// </summary>
        protected PSColor getSymbolColor(MusicSymbolDrawingStyle symbolStyle)
        {
            switch (symbolStyle)
            {
                case MusicSymbolDrawingStyle.Normal:
                    return PSColor.Black;
                case MusicSymbolDrawingStyle.Disabled:
                    return ColorMapper.Disabled;
                case MusicSymbolDrawingStyle.Selected:
                    return PSColor.DeepSkyBlue;
                case MusicSymbolDrawingStyle.Clickable:
                    return PSColor.Black;
                case MusicSymbolDrawingStyle.PlaybackSymbol:
                    return ColorMapper.PB_ActionColor;
                case MusicSymbolDrawingStyle.ListeningSymbol:
                    return ColorMapper.PB_ActionColor;
                case MusicSymbolDrawingStyle.QFeedbackNotFound:
                    return ColorMapper.PB_IPM_Missed;
                case MusicSymbolDrawingStyle.QFeedbackOk:
                    return ColorMapper.PB_IPM_Ok;
                case MusicSymbolDrawingStyle.QFeedbackPerfect:
                    return ColorMapper.PB_IPM_Perfect;
                case MusicSymbolDrawingStyle.Debug1:
                    return ColorMapper.Debug1;
                case MusicSymbolDrawingStyle.Debug2:
                    return ColorMapper.Debug2;
                case MusicSymbolDrawingStyle.Debug3:
                    return ColorMapper.Debug3;
                default:
                    return PSColor.Black;
            }
        }

        #region GraphicalObject Drawing

        /// <summary>
        /// The cast requires the system line to be an AlroTecLine. Its lines and dots are given
        /// relative to its absolute position, which is passed down as their origin.
        /// </summary>
        protected override void drawSystemLineObject(MusicalScore.Graphical.Primitives.SystemLine systemLine)
        {
            AlroTecLine systLine = (AlroTecLine)systemLine;

            PointF_2D abs = systLine.PositionAndShape.AbsolutePosition;

            foreach (GraphicalLine line in systLine.Lines)
            {
                // Each line is drawn as a filled vertical rectangle on layer 6, relative to abs.
                drawLineAsVerticalRectangle(line, abs, 6);
            }

            foreach (MusicalScore.Graphical.NoteElements.Dot dot in systLine.Dots)
            {
                drawDot(dot, abs);
            }
        }

        /// <summary>
        /// Builds the brace as one filled outline made of four curves. Each curve has 7 points: a
        /// start point and two cubic Bézier segments of three points each. All points are relative
        /// to the system's absolute position.
        /// </summary>
        protected override void drawInstrumentBrace(GraphicalObject bracket, MusicSystem system)
        {
            MusicalScore.Graphical.MusicSystemElements.InstrumentBracket ib = (MusicalScore.Graphical.MusicSystemElements
                .InstrumentBracket)bracket;

            float x0 = system.PositionAndShape.AbsolutePosition.X;
            float y0 = system.PositionAndShape.AbsolutePosition.Y;

            // Curve 1
            const int n = 7;
            PointF_2D[] curve1Start = new PointF_2D[n];
            PointF_2D[] curve1End = new PointF_2D[n];

            PointF_2D[] curve2Start = new PointF_2D[n];
            PointF_2D[] curve2End = new PointF_2D[n];

            PointF_2D pt = new PointF_2D();

            // Each point is moved to absolute units by adding the system position, then converted
            // with the active region. This is usually the system's buffer region during a full
            // redraw.
            for (int i = 0; i < n; i++)
            {
                pt = ib.getPtA(i);
                pt.X += x0;
                pt.Y += y0;
                curve1Start[i] = activeDrawingRegion.transformToScreenCoordinates(pt);
                pt = ib.getPtB(i);
                pt.X += x0;
                pt.Y += y0;
                curve1End[i] = activeDrawingRegion.transformToScreenCoordinates(pt);

                pt = ib.getPtC(i);
                pt.X += x0;
                pt.Y += y0;
                curve2Start[i] = activeDrawingRegion.transformToScreenCoordinates(pt);
                pt = ib.getPtD(i);
                pt.X += x0;
                pt.Y += y0;
                curve2End[i] = activeDrawingRegion.transformToScreenCoordinates(pt);
            }

            // Path: curve A, line to B's start, curve B, line to C, curve C, line to D, curve D,
            // then close at A's start. These 13 elements form one closed outline.
            IGeometryElement[] elements = new IGeometryElement[13];
            elements[0] = new MultiPointGeometry2D.LineElement(curve1Start[0]);
            elements[1] = new MultiPointGeometry2D.BezierElement(curve1Start[1], curve1Start[2], curve1Start[3]);
            elements[2] = new MultiPointGeometry2D.BezierElement(curve1Start[4], curve1Start[5], curve1Start[6]);
            elements[3] = new MultiPointGeometry2D.LineElement(curve1End[0]);
            elements[4] = new MultiPointGeometry2D.BezierElement(curve1End[1], curve1End[2], curve1End[3]);
            elements[5] = new MultiPointGeometry2D.BezierElement(curve1End[4], curve1End[5], curve1End[6]);

            elements[6] = new MultiPointGeometry2D.LineElement(curve2Start[0]);
            elements[7] = new MultiPointGeometry2D.BezierElement(curve2Start[1], curve2Start[2], curve2Start[3]);
            elements[8] = new MultiPointGeometry2D.BezierElement(curve2Start[4], curve2Start[5], curve2Start[6]);
            elements[9] = new MultiPointGeometry2D.LineElement(curve2End[0]);
            elements[10] = new MultiPointGeometry2D.BezierElement(curve2End[1], curve2End[2], curve2End[3]);
            elements[11] = new MultiPointGeometry2D.BezierElement(curve2End[4], curve2End[5], curve2End[6]);
            elements[12] = new MultiPointGeometry2D.LineElement(curve1Start[0]);

            // Filled and closed with color 0, drawn on layer 6.
            MultiPointGeometry2D rect = new MultiPointGeometry2D(curve1Start[0], elements, true, true, 0);
            renderer.add(rect, 6);
        }

        /// <summary>
        /// Draws a group bracket as one filled outline: two 7-point curves joined by the straight
        /// bar ends given by four corner points.
        /// </summary>
        protected override void drawGroupBracket(GraphicalObject bracket, MusicSystem system)
        {
            MusicalScore.Graphical.MusicSystemElements.GroupBracket gb = (MusicalScore.Graphical.MusicSystemElements.GroupBracket)bracket;

            // Nested brackets move left by 1.1 units per recursion level. For example, depth 2
            // starts 2.2 units left of the system.
            float x0 = system.PositionAndShape.AbsolutePosition.X - gb.RecursionDepth * 1.1f;
            float y0 = system.PositionAndShape.AbsolutePosition.Y;

            PointF_2D[] curve1Start = new PointF_2D[7];
            PointF_2D[] curve1End = new PointF_2D[7];

            for (int i = 0; i < 7; i++)
            {
                PointF_2D pt = gb.getPtA(i);
                pt.X += x0;
                pt.Y += y0;
                curve1Start[i] = activeDrawingRegion.transformToScreenCoordinates(pt);
                pt = gb.getPtB(i);
                pt.X += x0;
                pt.Y += y0;
                curve1End[i] = activeDrawingRegion.transformToScreenCoordinates(pt);
            }

            PointF_2D topBar1;
            PointF_2D botBar1;
            PointF_2D topBar2;
            PointF_2D botBar2;

            // Each of the four bar corners is given relative to the bracket origin and moved by
            // the same x0, y0 offset as the curves.
            PointF_2D abs = gb.getLuo();
            abs.X += x0;
            abs.Y += y0;
            topBar1 = activeDrawingRegion.transformToScreenCoordinates(abs);

            abs = gb.getLui();
            abs.X += x0;
            abs.Y += y0;
            botBar1 = activeDrawingRegion.transformToScreenCoordinates(abs);

            abs = gb.getLlo();
            abs.X += x0;
            abs.Y += y0;
            topBar2 = activeDrawingRegion.transformToScreenCoordinates(abs);

            abs = gb.getLli();
            abs.X += x0;
            abs.Y += y0;
            botBar2 = activeDrawingRegion.transformToScreenCoordinates(abs);

            // Path: curve one, line to its bar's inner corner, line to the other bar's inner
            // corner, curve two, then lines back through both outer corners to close at topBar1.
            IGeometryElement[] elements = new IGeometryElement[10];
            elements[0] = new MultiPointGeometry2D.LineElement(curve1Start[0]);
            elements[1] = new MultiPointGeometry2D.BezierElement(curve1Start[1], curve1Start[2], curve1Start[3]);
            elements[2] = new MultiPointGeometry2D.BezierElement(curve1Start[4], curve1Start[5], curve1Start[6]);
            elements[3] = new MultiPointGeometry2D.LineElement(botBar1);
            elements[4] = new MultiPointGeometry2D.LineElement(botBar2);
            elements[5] = new MultiPointGeometry2D.LineElement(curve1End[0]);
            elements[6] = new MultiPointGeometry2D.BezierElement(curve1End[1], curve1End[2], curve1End[3]);
            elements[7] = new MultiPointGeometry2D.BezierElement(curve1End[4], curve1End[5], curve1End[6]);
            elements[8] = new MultiPointGeometry2D.LineElement(topBar2);
            elements[9] = new MultiPointGeometry2D.LineElement(topBar1);

            MultiPointGeometry2D rect = new MultiPointGeometry2D(topBar1, elements, true, true, 0);
            renderer.add(rect, 6);
        }

        /// <summary>
        /// Draws each sub-arpeggio as a closed filled outline. Each side has a lower and an upper
        /// four-point chain, given relative to the staff entry's absolute position.
        /// </summary>
        private void drawArpeggio(PsStaffEntry staffEntry, MusicalScore.Graphical.GraphicalStaffEntryElements.GraphicalArpeggio arpeggio)
        {
            float x0 = staffEntry.PositionAndShape.AbsolutePosition.X;
            float y0 = staffEntry.PositionAndShape.AbsolutePosition.Y;

            foreach (MusicalScore.Graphical.GraphicalStaffEntryElements.SubArpeggio subArp in arpeggio.SubArpeggios)
            {
                PointF_2D Ll1 = new PointF_2D(subArp.Ll1.X + x0, subArp.Ll1.Y + y0);
                PointF_2D Ll2 = new PointF_2D(subArp.Ll2.X + x0, subArp.Ll2.Y + y0);
                PointF_2D Ll3 = new PointF_2D(subArp.Ll3.X + x0, subArp.Ll3.Y + y0);
                PointF_2D Ll4 = new PointF_2D(subArp.Ll4.X + x0, subArp.Ll4.Y + y0);
                PointF_2D Lu1 = new PointF_2D(subArp.Lu1.X + x0, subArp.Lu1.Y + y0);
                PointF_2D Lu2 = new PointF_2D(subArp.Lu2.X + x0, subArp.Lu2.Y + y0);
                PointF_2D Lu3 = new PointF_2D(subArp.Lu3.X + x0, subArp.Lu3.Y + y0);
                PointF_2D Lu4 = new PointF_2D(subArp.Lu4.X + x0, subArp.Lu4.Y + y0);

                PointF_2D Rl1 = new PointF_2D(subArp.Rl1.X + x0, subArp.Rl1.Y + y0);
                PointF_2D Rl2 = new PointF_2D(subArp.Rl2.X + x0, subArp.Rl2.Y + y0);
                PointF_2D Rl3 = new PointF_2D(subArp.Rl3.X + x0, subArp.Rl3.Y + y0);
                PointF_2D Rl4 = new PointF_2D(subArp.Rl4.X + x0, subArp.Rl4.Y + y0);
                PointF_2D Ru1 = new PointF_2D(subArp.Ru1.X + x0, subArp.Ru1.Y + y0);
                PointF_2D Ru2 = new PointF_2D(subArp.Ru2.X + x0, subArp.Ru2.Y + y0);
                PointF_2D Ru3 = new PointF_2D(subArp.Ru3.X + x0, subArp.Ru3.Y + y0);
                PointF_2D Ru4 = new PointF_2D(subArp.Ru4.X + x0, subArp.Ru4.Y + y0);

                PointF_2D Pll1 = activeDrawingRegion.transformToScreenCoordinates(Ll1);
                PointF_2D Pll2 = activeDrawingRegion.transformToScreenCoordinates(Ll2);
                PointF_2D Pll3 = activeDrawingRegion.transformToScreenCoordinates(Ll3);
                PointF_2D Pll4 = activeDrawingRegion.transformToScreenCoordinates(Ll4);

                PointF_2D Plu1 = activeDrawingRegion.transformToScreenCoordinates(Lu1);
                PointF_2D Plu2 = activeDrawingRegion.transformToScreenCoordinates(Lu2);
                PointF_2D Plu3 = activeDrawingRegion.transformToScreenCoordinates(Lu3);
                PointF_2D Plu4 = activeDrawingRegion.transformToScreenCoordinates(Lu4);

                PointF_2D Prl1 = activeDrawingRegion.transformToScreenCoordinates(Rl1);
                PointF_2D Prl2 = activeDrawingRegion.transformToScreenCoordinates(Rl2);
                PointF_2D Prl3 = activeDrawingRegion.transformToScreenCoordinates(Rl3);
                PointF_2D Prl4 = activeDrawingRegion.transformToScreenCoordinates(Rl4);

                PointF_2D Pru1 = activeDrawingRegion.transformToScreenCoordinates(Ru1);
                PointF_2D Pru2 = activeDrawingRegion.transformToScreenCoordinates(Ru2);
                PointF_2D Pru3 = activeDrawingRegion.transformToScreenCoordinates(Ru3);
                PointF_2D Pru4 = activeDrawingRegion.transformToScreenCoordinates(Ru4);

                // Path: start at the left lower point, curve through the left lower and left upper
                // chains, line across to the right upper end, then follow the right chains in
                // reverse back down and close at the start.
                IGeometryElement[] elements = new IGeometryElement[7];
                elements[0] = new MultiPointGeometry2D.LineElement(Pll1);
                elements[1] = new MultiPointGeometry2D.BezierElement(Pll2, Pll3, Pll4);
                elements[2] = new MultiPointGeometry2D.BezierElement(Plu2, Plu3, Plu4);
                elements[3] = new MultiPointGeometry2D.LineElement(Pru4);
                elements[4] = new MultiPointGeometry2D.BezierElement(Pru3, Pru2, Pru1);
                elements[5] = new MultiPointGeometry2D.BezierElement(Prl3, Prl2, Prl1);
                elements[6] = new MultiPointGeometry2D.LineElement(Pll1);

                MultiPointGeometry2D rect = new MultiPointGeometry2D(Pll1, elements, true, true, 0);
                renderer.add(rect, 6);
            }
        }

        /// <summary>
        /// Draws a tie as a filled crescent: the Bézier curve from the tie points, plus a second
        /// copy moved slightly, joined into one closed shape. Points are relative to the staff
        /// line's absolute position.
        /// </summary>
        private void drawTie(PsStaffEntry staffEntry, MusicalScore.Graphical.NoteBindingElements.GraphicalTie tie)
        {
            float x0 = staffEntry.ParentMeasure.ParentStaffLine.PositionAndShape.AbsolutePosition.X;
            float y0 = staffEntry.ParentMeasure.ParentStaffLine.PositionAndShape.AbsolutePosition.Y;

            // Curve beginning
            PointF_2D p1 = new PointF_2D(tie.BezierStartPt.X + x0, tie.BezierStartPt.Y + y0);
            PointF_2D c1 = new PointF_2D(tie.BezierStartControlPt.X + x0, tie.BezierStartControlPt.Y + y0);
            PointF_2D c2 = new PointF_2D(tie.BezierEndControlPt.X + x0, tie.BezierEndControlPt.Y + y0);
            PointF_2D p2 = new PointF_2D(tie.BezierEndPt.X + x0, tie.BezierEndPt.Y + y0);

            PointF_2D p1a = activeDrawingRegion.transformToScreenCoordinates(p1);
            PointF_2D c1a = activeDrawingRegion.transformToScreenCoordinates(c1);
            PointF_2D c2a = activeDrawingRegion.transformToScreenCoordinates(c2);
            PointF_2D p2a = activeDrawingRegion.transformToScreenCoordinates(p2);

            // Now for the line return trip
            if (c1.Y > p1.Y)
            {
                p1.Y += 0.1f;
                c1.Y += 0.3f;
                c2.Y += 0.3f;
                p2.Y += 0.1f;
            }
            else
            {
                p1.Y -= 0.1f;
                c1.Y -= 0.3f;
                c2.Y -= 0.3f;
                p2.Y -= 0.1f;
            }

            // p1, c1, c2 and p2 now hold the moved values; the first-pass screen points were taken
            // before the change.
            PointF_2D p1b = activeDrawingRegion.transformToScreenCoordinates(p1);
            PointF_2D c1b = activeDrawingRegion.transformToScreenCoordinates(c1);
            PointF_2D c2b = activeDrawingRegion.transformToScreenCoordinates(c2);
            PointF_2D p2b = activeDrawingRegion.transformToScreenCoordinates(p2);

            // Path: start at p1a, curve to p2a, edge to p2b, curve back through the reversed
            // controls to p1b, close at p1a.
            IGeometryElement[] elements = new IGeometryElement[5];
            elements[0] = new MultiPointGeometry2D.LineElement(p1a);
            elements[1] = new MultiPointGeometry2D.BezierElement(c1a, c2a, p2a);
            elements[2] = new MultiPointGeometry2D.LineElement(p2b);
            elements[3] = new MultiPointGeometry2D.BezierElement(c2b, c1b, p1b);
            elements[4] = new MultiPointGeometry2D.LineElement(p1a);

            MultiPointGeometry2D rect = new MultiPointGeometry2D(p1a, elements, true, true, 0);
            renderer.add(rect, 6);
        }

        /// <summary>
        /// Draws a slur like a tie. The return curve is moved 0.1 units at the ends and 0.4 at the
        /// control points: downward in units for a slur below the notes and upward otherwise.
        /// </summary>
        protected override void drawSlur(MusicalScore.Graphical.Expressions.ContinuousExpressions.GraphicalSlur slur,
                                         PointF_2D abs)
        {
            // Curve beginning
            PointF_2D p1 = new PointF_2D(slur.BezierStartPt.X + abs.X, slur.BezierStartPt.Y + abs.Y);
            PointF_2D c1 = new PointF_2D(slur.BezierStartControlPt.X + abs.X, slur.BezierStartControlPt.Y + abs.Y);
            PointF_2D c2 = new PointF_2D(slur.BezierEndControlPt.X + abs.X, slur.BezierEndControlPt.Y + abs.Y);
            PointF_2D p2 = new PointF_2D(slur.BezierEndPt.X + abs.X, slur.BezierEndPt.Y + abs.Y);

            // transform first pass to screen coordinates
            PointF_2D p1a = activeDrawingRegion.transformToScreenCoordinates(p1);
            PointF_2D c1a = activeDrawingRegion.transformToScreenCoordinates(c1);
            PointF_2D c2a = activeDrawingRegion.transformToScreenCoordinates(c2);
            PointF_2D p2a = activeDrawingRegion.transformToScreenCoordinates(p2);

            // Now for the line return trip
            if (slur.Placement == PlacementEnum.below)
            {
                p1.Y -= 0.1f;
                c1.Y -= 0.4f;
                c2.Y -= 0.4f;
                p2.Y -= 0.1f;
            }
            else
            {
                // above.
                p1.Y += 0.1f;
                c1.Y += 0.4f;
                c2.Y += 0.4f;
                p2.Y += 0.1f;
            }

            // transform second pass to screen coordinates as well
            PointF_2D p1b = activeDrawingRegion.transformToScreenCoordinates(p1);
            PointF_2D c1b = activeDrawingRegion.transformToScreenCoordinates(c1);
            PointF_2D c2b = activeDrawingRegion.transformToScreenCoordinates(c2);
            PointF_2D p2b = activeDrawingRegion.transformToScreenCoordinates(p2);

            // Seven elements close the same crescent as in drawTie, with explicit line steps at
            // both curve ends; the repeated points add zero-length edges.
            IGeometryElement[] elements = new IGeometryElement[7];
            elements[0] = new MultiPointGeometry2D.LineElement(p1a);
            elements[1] = new MultiPointGeometry2D.BezierElement(c1a, c2a, p2a);
            elements[2] = new MultiPointGeometry2D.LineElement(p2a);
            elements[3] = new MultiPointGeometry2D.LineElement(p2b);
            elements[4] = new MultiPointGeometry2D.BezierElement(c2b, c1b, p1b);
            elements[5] = new MultiPointGeometry2D.LineElement(p1b);
            elements[6] = new MultiPointGeometry2D.LineElement(p1a);

            MultiPointGeometry2D rect = new MultiPointGeometry2D(p1a, elements, true, true, 0);
            renderer.add(rect, 6);
        }

        /// <summary>
        /// A verbal expression is drawn only as its label. Otherwise each line becomes a filled
        /// four-point polygon of the line's width, offset up and down by half the width along Y
        /// around the line.
        /// </summary>
        protected override void drawContinuousDynamic(
            MusicalScore.Graphical.Expressions.ContinuousExpressions.GraphicalContinuousDynamicExpression expression,
            PointF_2D absolute)
        {
            if (expression.IsVerbal)
            {
                drawLabel(expression.GetGraphicalLabel, 6);
            }
            else
            {
                foreach (GraphicalLine line in expression.Lines)
                {
                    // Line endpoints are given relative to absolute and are moved to absolute
                    // units before the vertical thickness is applied.
                    PointF_2D start = new PointF_2D(line.Start.X + absolute.X, line.Start.Y + absolute.Y);
                    PointF_2D end = new PointF_2D(line.End.X + absolute.X, line.End.Y + absolute.Y);
                    float width = line.Width;
                    PointF_2D[] pts = new PointF_2D[4];
                    pts[0] = new PointF_2D(start.X, start.Y - width / 2);
                    pts[1] = new PointF_2D(end.X, end.Y - width / 2);
                    pts[2] = new PointF_2D(end.X, end.Y + width / 2);
                    pts[3] = new PointF_2D(start.X, start.Y + width / 2);
                    pts = applyScreenTransformation(pts);
                    renderer.add(new Polygon2D(pts, 0), 6);
                }
            }
        }

        /// <summary>
        /// In lead-sheet mode, notes, helper lines, clefs, articulations, ornaments, grace notes,
        /// ties and arpeggios are all skipped. Lyrics, technical instructions and chord labels are
        /// drawn in either mode.
        /// </summary>
        private void drawStaffEntry(PsStaffEntry staffEntry)
        {
            if (!LeadSheet)
            {
                // draw each notes - stems and tails and flags are included 
                // beams are included
                foreach (GraphicalVoiceEntry gve in staffEntry.GraphicalVoiceEntries)
                {
                    // Each note is cast to PsGraphicalNote, so every note in a voice entry must be
                    // of that type.
                    foreach (PsGraphicalNote n in gve.Notes)
                    {
                        if (n.SourceNote.isRest())
                        {
                            drawRest(n);
                        }
                        else
                        {
                            drawNote(n);
                        }
                    }
                }

                // draw helper lines, so we have no extra lines printing
                drawStaffEntryHelperLines(staffEntry);

                // draw additional clefs in the staff entry
                if (staffEntry.GraphicalInstructions != null)
                {
                    // Only clef instructions are drawn from the entry's instruction list here;
                    // other instruction types in it are skipped.
                    foreach (AbstractGraphicalInstruction gi in staffEntry.GraphicalInstructions)
                    {
                        if (gi is GraphicalClefInstruction)
                        {
                            drawClefInstruction((GraphicalClefInstruction)gi, true);
                        }
                    }
                }

                // draw expressions/articulations
                foreach (GraphicalVoiceEntry gve in staffEntry.GraphicalVoiceEntries)
                {
                    foreach (Articulation artExp in gve.Articulations)
                    {
                        drawArticulationExpresion(artExp);
                    }
                }



                // Each ornament container draws its ornament symbol and any accidentals above or
                // below it.
                foreach (MusicalScore.Graphical.HelperObjects.GraphicalOrnamentContainer graphicalOrnamentContainer in staffEntry.GraphicalOrnamentContainers)
                {
                    drawOrnamentContainer(graphicalOrnamentContainer);
                }

                // Grace Notes Before:
                foreach (PsStaffEntry entry in staffEntry.GraceStaffEntriesBefore)
                {
                    drawGraceNotes(entry);
                }
                // Grace Notes After:
                foreach (PsStaffEntry entry in staffEntry.GraceStaffEntriesAfter)
                {
                    drawGraceNotes(entry);
                }

                // ties are similar to slurs, as they are bezier curves and span for staff entries.
                foreach (MusicalScore.Graphical.NoteBindingElements.GraphicalTie tie in staffEntry.GraphicalTies)
                {
                    drawTie(staffEntry, tie);
                }

                // arpeggio
                foreach (MusicalScore.Graphical.GraphicalStaffEntryElements.GraphicalArpeggio arpeggio in staffEntry.Arpeggios)
                {
                    drawArpeggio(staffEntry, arpeggio);
                }
            }

            // anything drawn within the scope of the renderer, but not scaled by the renderer comes under here.
            // lyrics
            foreach (MusicalScore.Graphical.Lyrics.GraphicalLyricEntry entry in staffEntry.LyricsEntries)
            {
                drawLabel(entry.GraphicalLabel, 6);
            }

            // technical instructions are independent of zoom, only depend on scale
            foreach (MusicalScore.Graphical.GraphicalStaffEntryElements.GraphicalTechnicalInstruction gti in staffEntry.GraphicalTechInstructions)
            {
                drawLabel(gti.GraphicalLabel, 6);
            }

            // chords owned by graphical label containers
            if (staffEntry.GraphicalChordContainer != null)
            {
                drawLabel(staffEntry.GraphicalChordContainer.GetGraphicalLabel, 6);
            }

        }

        /// <summary>
        /// Draws the notes of one grace staff entry, adds each note's grace slash when present,
        /// then draws the entry's ledger lines.
        /// </summary>
        private void drawGraceNotes(PsStaffEntry staffEntry)
        {
            foreach (GraphicalVoiceEntry gve in staffEntry.GraphicalVoiceEntries)
            {
                foreach (PsGraphicalNote n in gve.Notes)
                {
                    if (n.SourceNote.isRest())
                    {
                        drawRest(n);
                    }
                    else
                    {
                        drawNote(n);
                    }

                    if (n.GraceNoteLine != null)
                    {
                        // Unlike drawNote, which draws the slash only together with an accidental,
                        // grace entries draw it for every note that has a GraceNoteLine.
                        drawLineAsTiltedRectangle(n.GraceNoteLine,
                                    n.PositionAndShape.AbsolutePosition,
                                    6);
                    }
                }
            }
            drawStaffEntryHelperLines(staffEntry);
        }

        /// <summary>
        /// Each helper line is given relative to the staff entry's absolute position and drawn as a
        /// horizontal rectangle on layer 6.
        /// </summary>
        private void drawStaffEntryHelperLines(PsStaffEntry staffEntry)
        {
            PointF_2D staffEntryPos = staffEntry.PositionAndShape.AbsolutePosition;
            foreach (GraphicalLine line in staffEntry.NoteHelperLines)
            {
                drawLineAsHorizontalRectangle(line, staffEntryPos, 6);
            }
        }

        /// <summary>
        /// Reuses the bitmap stored for this Label instance, or builds and stores it on first use
        /// with the given size and font height. The screen position is truncated to whole pixels so
        /// the bitmap is not placed between pixels.
        /// </summary>
        protected override void renderLabel(GraphicalLabel graphicalLabel, int layer,
            int bitmapWidth, int bitmapHeight, float fontHeightInPixel, PointF_2D screenPosition)
        {

            // A Label seen before keeps its first bitmap, even if its text or the requested size
            // has changed since then.
            object bitmap = null;
            Label label = graphicalLabel.Label;
            if (!labelBitmapDict.ContainsKey(label))
            {
                bitmap = calculateBitmapForLabel(graphicalLabel, bitmapWidth, bitmapHeight, fontHeightInPixel);
                labelBitmapDict.Add(label, bitmap);
            }
            else
            {
                bitmap = labelBitmapDict[label];
            }

            RectangleF_2D rect = new RectangleF_2D(
                                (float)(int)screenPosition.X,
                                (float)(int)screenPosition.Y,
                                (float)bitmapWidth,
                                (float)bitmapHeight);

            renderer.add(new BackBuffer(bitmap, null, false, 1, rect, true), layer);
        }

        /// <summary>
        /// Draws a cached glyph bitmap placed so that the symbol's center-distance point lands on
        /// position. The placement offset and the bitmap size both scale with scalingFactor.
        /// </summary>
        protected override void drawSymbol(
            MusicSymbol symbol,
            MusicSymbolDrawingStyle symbolStyle,
            PointF_2D position,
            float scalingFactor = 1,
            int layer = 6,
            PSColor? color = null)
        {
            FontInfo.SymbolInfo sInfo = fontInfo.getSymbolInfo(symbol);
            SizeF_2D symbolSize = sInfo.BoundingBox;

            // adjust the coordinates based on the symbol size
            SizeF_2D centerDistance = fontInfo.getCenterDistance(sInfo);
            // Example: a center distance of (0.5, 0.4) at scale 2 and position (10, 20) gives a
            // top-left point of (9, 19.2) in units.
            PointF_2D tmp = new PointF_2D(
                                position.X - centerDistance.Width * scalingFactor,
                                position.Y - centerDistance.Height * scalingFactor);

            PointF_2D screenPos = applyScreenTransformation(tmp);
            object bitmap;
            // A color given with the Normal style builds a fresh, uncached bitmap in that color.
            // With any other style, the color is ignored and the cached style-colored glyph is
            // used.
            if (color.HasValue && symbolStyle == MusicSymbolDrawingStyle.Normal)
            {
                bitmap = calculateBitmapForSymbolColored(symbol, MusicSymbolDrawingStyle.CustomColor, scalingFactor, color.Value);
            }
            else
            {
                bitmap = musicSymbolBitmapDict.getValue(symbol, symbolStyle, scalingFactor);
            }

            // The target rectangle uses the same pixel size as the bitmap was built with only if
            // the unit-to-pixel scale has not changed since the cache entry was made.
            RectangleF_2D rect = new RectangleF_2D(
                                screenPos.X,
                                screenPos.Y,
                                transformLengthXToScreenCoordinates(symbolSize.Width) * scalingFactor,
                                transformLengthYToScreenCoordinates(symbolSize.Height) * scalingFactor);

            renderer.add(new BackBuffer(bitmap, null, false, 1, rect, true), layer);
        }

        /// <summary>
        /// Draws a measure's content, its start-of-measure instructions, its in-staff clefs,
        /// tuplets, and, for sheets from the Pelledex source without a search token, a watermark.
        /// </summary>
        protected override void drawMeasure(MusicalScore.Graphical.SheetData.GraphicalMeasure measure)
        {
            BoundingBox measurePSI = measure.PositionAndShape;

            bool drawn = false;
            if (measure.staffEntries.Count == 1)
            {
                GraphicalStaffEntry staffEntry = measure.staffEntries[0];
                List<GraphicalVoiceEntry> grVoicEntries = staffEntry.GraphicalVoiceEntries;
                // A measure whose only entry holds exactly one rest, in a measure not marked
                // implicit, is drawn as a whole rest centered in the measure instead of through
                // the staff entry.
                if (grVoicEntries.Count == 1 && grVoicEntries[0].Notes.Count == 1 && grVoicEntries[0].Notes[0].SourceNote.isRest() && !measure.parentSourceMeasure.ImplicitMeasure)
                {
                    drawn = true;
                    BoundingBox noteBb = grVoicEntries[0].Notes[0].PositionAndShape;
                    // The rest's right border is moved to one unit before the measure's right
                    // edge, measured from the staff entry, and the entry's box is then
                    // recalculated.
                    noteBb.BorderRight = measure.PositionAndShape.BorderRight - staffEntry.PositionAndShape.RelativePosition.X - 1f;
                    staffEntry.PositionAndShape.calculateBoundingBox();
                    drawWholeRestCenteredInMeasure((PsGraphicalNote)grVoicEntries[0].Notes[0], measure);
                }
            }
            // Every staff entry is cast to PsStaffEntry, so all entries of a measure must be of
            // that type.
            if (!drawn)
            {
                // Draw Staff Entries
                foreach (PsStaffEntry staffEntry in measure.staffEntries)
                {
                    drawStaffEntry(staffEntry);
                }
            }

            // Don't draw barlines, beginning/ending staves, beginning/ending key instructions, rhythm instruction for ScoreView
            if (!LeadSheet)
            {
                // draw begin key instructions - do not draw the end key instructions, as we draw those in "in staff" style
                if (measure.firstInstructionStaffEntry != null)
                {
                    // From the first instruction entry, clefs are drawn at full size, keys only
                    // when they have accidentals, and rhythm instructions are drawn as well.
                    foreach (AbstractGraphicalInstruction gi in measure.firstInstructionStaffEntry.GraphicalInstructions)
                    {
                        if (gi is GraphicalClefInstruction)
                        {
                            GraphicalClefInstruction clef = (GraphicalClefInstruction)gi;
                            drawClefInstruction(clef, false);
                        }
                        if (gi is GraphicalKeyInstruction)
                        {
                            GraphicalKeyInstruction key = (GraphicalKeyInstruction)gi;
                            if (key.Accidentals.Count > 0)
                            {
                                drawKeyInstruction(key);
                            }
                        }
                        if (gi is GraphicalRhythmInstruction)
                        {
                            GraphicalRhythmInstruction rhythm = (GraphicalRhythmInstruction)gi;
                            drawRhythmInstruction(rhythm);
                        }
                    }
                }

                // draw in staff clef instructions
                if (measure.lastInstructionStaffEntry != null)
                {
                    // From the last instruction entry, only clefs are drawn, scaled as in-staff
                    // clefs.
                    foreach (AbstractGraphicalInstruction gi in measure.lastInstructionStaffEntry.GraphicalInstructions)
                    {
                        if (gi is GraphicalClefInstruction)
                        {
                            GraphicalClefInstruction clef = (GraphicalClefInstruction)gi;
                            drawClefInstruction(clef, true);
                        }
                    }
                }
            }

            // tuplets
            foreach (MusicalScore.Graphical.NoteBindingElements.GraphicalTuplet tuplet in ((PsGraphicalMeasure)measure).Tuplets)
            {
                drawTuplet(tuplet, measurePSI.AbsolutePosition);
            }

            // watermark for sheets from the public library
            if (graphicalMusicSheet.ParentMusicSheet.LibrarySheet.Source == FileSource.Pelledex)
            {
                // The watermark appears only while the search manager has no token.
                if (!PelledexSearchManager.Instance.hasToken())
                {
                    drawWatermark(measure, measurePSI, "pelledex.com");
                }
            }
        }

        /// <summary>
        /// Draws a note's parts in order: its beam when filled, its stem and tail, its head, its
        /// dots, then its accidental. Parts drawn later on the same layer come after earlier ones
        /// in the renderer.
        /// </summary>
        public void drawNote(PsGraphicalNote graphicalNote)
        {
            // first, beams
            if (graphicalNote.Beam != null)
            {
                if (graphicalNote.Beam.isFilled())
                {
                    drawBeam(graphicalNote.Beam, graphicalNote.scaleFactor);
                }
            }

            // third, stems and tails
            bool hasStem = graphicalNote.NoteStem != null;
            if (hasStem)
            {
                drawStem(graphicalNote);
                if (graphicalNote.NoteTail != null)
                {
                    // The tail uses the stem's color, which may be null; in that case drawSymbol
                    // draws the cached default-style glyph.
                    drawTail(graphicalNote.NoteTail.PositionAndShape.AbsolutePosition,
                                graphicalNote.NoteTail.TailSymbol, graphicalNote.scaleFactor, (graphicalNote.NoteStem.Color));
                }
            }


            // second, noteheads
            drawNoteHead(graphicalNote, graphicalNote.scaleFactor);


            // fourth, dots, if any
            if (graphicalNote.Dots != null)
            {
                drawDot(graphicalNote);
            }

            // fifth, any accidentals
            if (graphicalNote.Accidental != null)
            {
                drawAccidental(graphicalNote.Accidental, graphicalNote.scaleFactor);
                // In this method the grace slash is drawn only when the note also has an
                // accidental.
                if (graphicalNote.GraceNoteLine != null)
                {
                    drawLineAsTiltedRectangle(graphicalNote.GraceNoteLine,
                                              graphicalNote.PositionAndShape.AbsolutePosition,
                                              6);
                }
            }
        }

        /// <summary>
        /// Maps the source note's state to a drawing style and draws the head glyph at the note's
        /// position. A note without a SourceNote uses the DEFAULT state, and states not listed keep
        /// Normal.
        /// </summary>
        private void drawNoteHead(PsGraphicalNote graphicalNote, float scaleFactor = 1f)
        {
            // Check, which StateColor we want
            NoteState state = graphicalNote.SourceNote != null ? graphicalNote.SourceNote.State : NoteState.DEFAULT;
            MusicSymbolDrawingStyle drawStyle = MusicSymbolDrawingStyle.Normal;
            switch (state)
            {
                case NoteState.DEFAULT:
                    drawStyle = MusicSymbolDrawingStyle.Normal;
                    break;
                case NoteState.NOTE_SELECTED:
                    drawStyle = MusicSymbolDrawingStyle.Selected;
                    break;
                case NoteState.FEEDBACK_OK:
                    drawStyle = MusicSymbolDrawingStyle.QFeedbackOk;
                    break;
                case NoteState.FEEDBACK_NOTFOUND:
                    drawStyle = MusicSymbolDrawingStyle.QFeedbackNotFound;
                    break;
                case NoteState.FEEDBACK_NOTVALID:
                    drawStyle = MusicSymbolDrawingStyle.QFeedbackOk;
                    break;
                case NoteState.FEEDBACK_FEEDBACKVALID:
                    drawStyle = MusicSymbolDrawingStyle.QFeedbackPerfect;
                    break;
                case NoteState.DEBUG1:
                    drawStyle = MusicSymbolDrawingStyle.Debug1;
                    break;
                case NoteState.DEBUG2:
                    drawStyle = MusicSymbolDrawingStyle.Debug2;
                    break;
                case NoteState.DEBUG3:
                    drawStyle = MusicSymbolDrawingStyle.Debug3;
                    break;
            }

            MusicSymbol noteSymbol = graphicalNote.NoteHead.HeadSymbol;

            // A color set on the source note only takes effect for the Normal style, as decided in
            // drawSymbol.
            drawSymbol(noteSymbol, drawStyle, graphicalNote.PositionAndShape.AbsolutePosition, scaleFactor, color: graphicalNote.SourceNote?.Color);
        }

        /// <summary>
        /// The ornament glyph is drawn at scale 1. Accidentals above or below it are drawn with the
        /// ornament accidental scaling factor from rules.
        /// </summary>
        private void drawOrnamentContainer(MusicalScore.Graphical.HelperObjects.GraphicalOrnamentContainer graphicalOrnamentContainer)
        {
            // first, ornament symbol itself should never fail
            MusicalScore.Graphical.GraphicalStaffEntryElements.GraphicalOrnament goe = graphicalOrnamentContainer.GraphicalOrnament;
            PointF_2D posOrn = goe.PositionAndShape.AbsolutePosition;
            MusicSymbol ornamentSymbol = goe.GetSymbol;
            drawSymbol(ornamentSymbol, MusicSymbolDrawingStyle.Normal, posOrn);

            // second, accidental above note
            MusicalScore.Graphical.NoteElements.Accidental accidental = graphicalOrnamentContainer.AccidentalAbove;
            if (accidental != null)
            {
                PointF_2D posAccAbove = accidental.PositionAndShape.AbsolutePosition;
                MusicSymbol accidentalAboveSymbol = accidental.GetMusicSymbol;
                drawSymbol(accidentalAboveSymbol, MusicSymbolDrawingStyle.Normal, posAccAbove, rules.OrnamentAccidentalScalingFactor);
            }

            // third, accidental below note
            MusicalScore.Graphical.NoteElements.Accidental accidentalBelow = graphicalOrnamentContainer.AccidentalBelow;
            if (accidentalBelow != null)
            {
                PointF_2D posAccBelow = accidentalBelow.PositionAndShape.AbsolutePosition;
                MusicSymbol accidentalBelowSymbol = accidentalBelow.GetMusicSymbol;
                drawSymbol(accidentalBelowSymbol, MusicSymbolDrawingStyle.Normal, posAccBelow, rules.OrnamentAccidentalScalingFactor);
            }
        }

        /// <summary>
        /// Articulations in the short-symbol group use the staccato scaling factor; all others are
        /// drawn at scale 1.
        /// </summary>
        private void drawArticulationExpresion(Articulation articulation)
        {
            PointF_2D abs = articulation.PositionAndShape.AbsolutePosition;

            MusicSymbol symbol = articulation.Symbol;

            if (articulation.GraphGroupId == ArticulationGraphGroup.ShortSymbols) //Staccato (short note, really)
            {
                drawSymbol(symbol, MusicSymbolDrawingStyle.Normal, abs, rules.StaccatoScalingFactor);
            }
            else
            {
                drawSymbol(symbol, MusicSymbolDrawingStyle.Normal, abs);
            }
        }

        /// <summary>
        /// Clefs use the Clickable style, which getSymbolColor maps to black. In-staff clefs are
        /// scaled by the in-staff clef factor and start-of-measure clefs stay at scale 1.
        /// </summary>
        private void drawClefInstruction(GraphicalClefInstruction clef, bool inStaff)
        {
            PointF_2D pos = clef.PositionAndShape.AbsolutePosition;

            MusicSymbol symbol = clef.GetClefSymbol;
            float sclFactor = 1;
            if (inStaff)
            {
                sclFactor = rules.InStaffClefScalingFactor;
            }
            drawSymbol(symbol, MusicSymbolDrawingStyle.Clickable, pos, sclFactor);
        }

        /// <summary>
        /// Common and cut time are single glyphs at the instruction's position. Any other rhythm
        /// draws each numerator and denominator symbol at the instruction position plus the part's
        /// offset plus the symbol's own offset.
        /// </summary>
        private void drawRhythmInstruction(GraphicalRhythmInstruction rhythm)
        {
            PointF_2D abs = rhythm.PositionAndShape.AbsolutePosition;

            if (rhythm.GetRhythmInstruction.SymbolEnum == RhythmSymbolEnum.Common)
            {
                PointF_2D pos = new PointF_2D(abs.X, abs.Y);
                drawSymbol(MusicSymbol.CombinedTimeCommon, MusicSymbolDrawingStyle.Normal, pos);
            }
            else if (rhythm.GetRhythmInstruction.SymbolEnum == RhythmSymbolEnum.Cut)
            {
                PointF_2D pos = new PointF_2D(abs.X, abs.Y);
                drawSymbol(MusicSymbol.CombinedTimeCut, MusicSymbolDrawingStyle.Normal, pos);
            }
            else
            {
                PointF_2D offsetNum = rhythm.NumeratorObject.PositionAndShape.RelativePosition;
                PointF_2D posNum;
                foreach (RhythmSymbol symbol in rhythm.NumeratorObject.Symbols)
                {
                    PointF_2D offsetSym = symbol.PositionAndShape.RelativePosition;
                    posNum = default(PointF_2D);
                    // For example, abs (10, 5), numerator offset (0, −1) and symbol offset (0.8,
                    // 0) give (10.8, 4).
                    posNum.X = abs.X + offsetNum.X + offsetSym.X;
                    posNum.Y = abs.Y + offsetNum.Y + offsetSym.Y;
                    drawSymbol(symbol.Symbol, MusicSymbolDrawingStyle.Normal, posNum);
                }
                PointF_2D offsetDen = rhythm.DenominatorObject.PositionAndShape.RelativePosition;
                foreach (RhythmSymbol symbol in rhythm.DenominatorObject.Symbols)
                {
                    PointF_2D offsetSym = symbol.PositionAndShape.RelativePosition;

                    PointF_2D posDen = default(PointF_2D);
                    posDen.X = abs.X + offsetDen.X + offsetSym.X;
                    posDen.Y = abs.Y + offsetDen.Y + offsetSym.Y;
                    drawSymbol(symbol.Symbol, MusicSymbolDrawingStyle.Normal, posDen);
                }
            }
        }

        /// <summary>
        /// Draws each key accidental at its own absolute position at scale 1.
        /// </summary>
        private void drawKeyInstruction(GraphicalKeyInstruction key)
        {
            for (int i = 0; i < key.Accidentals.Count; i++)
            {
                drawAccidental(key.Accidentals[i]);
            }
        }

        /// <summary>
        /// The rest glyph may take the source note's color, then any dots are drawn with the note's
        /// scale factor.
        /// </summary>
        private void drawRest(PsGraphicalNote rest)
        {
            BoundingBox pos = rest.PositionAndShape;
            MusicSymbol symbol = rest.RestSymbol;

            drawSymbol(symbol, MusicSymbolDrawingStyle.Normal, pos.AbsolutePosition, color: rest.SourceNote.Color);

            if (rest.Dots != null)
            {
                drawDot(rest);
            }
        }

        /// <summary>
        /// Centers a whole rest in the space after the begin instructions. For example, a measure
        /// width of 20 with 4 units of instructions leaves 16; half of that is 8, so x is the
        /// measure's X + 12 + the rest's BorderLeft. Y is the parent's Y plus 1.25 units.
        /// </summary>
        private void drawWholeRestCenteredInMeasure(PsGraphicalNote rest, GraphicalMeasure measure)
        {
            float measureWidthEffective = (measure.PositionAndShape.Size.Width - measure.beginInstructionsWidth);
            float diff = measureWidthEffective / 2;
            float restRightY = rest.PositionAndShape.Parent.AbsolutePosition.Y + 1.25F;
            PointF_2D pos = new PointF_2D(measure.PositionAndShape.AbsolutePosition.X + measure.beginInstructionsWidth + diff + rest.PositionAndShape.BorderLeft, restRightY);
            MusicSymbol symbol = MusicSymbol.RestWhole;
            drawSymbol(symbol, MusicSymbolDrawingStyle.Normal, pos);
        }

        /// <summary>
        /// Draws the tuplet label first, then whichever of its four bracket lines exist, each
        /// relative to the given measure position.
        /// </summary>
        private void drawTuplet(MusicalScore.Graphical.NoteBindingElements.GraphicalTuplet tuplet, PointF_2D pointF)
        {
            MusicalScore.Graphical.Primitives.GraphicalSheetLabel gsl = tuplet.TupletLabel;


            drawLabel(gsl, 6);
            if (tuplet.LeftHorizontalLine != null)
            {
                drawLineAsHorizontalRectangle(tuplet.LeftHorizontalLine, pointF, 6);
            }
            if (tuplet.RightHorizontalLine != null)
            {
                drawLineAsHorizontalRectangle(tuplet.RightHorizontalLine, pointF, 6);
            }
            if (tuplet.LeftVerticalLine != null)
            {
                drawLineAsVerticalRectangle(tuplet.LeftVerticalLine, pointF, 6);
            }
            if (tuplet.RightVerticalLine != null)
            {
                drawLineAsVerticalRectangle(tuplet.RightVerticalLine, pointF, 6);
            }
        }

        /// <summary>
        /// Places the dot at absolute plus the dot's relative position and draws it at scale 1.
        /// </summary>
        private void drawDot(MusicalScore.Graphical.NoteElements.Dot dot, PointF_2D absolute)
        {
            float abs_X = absolute.X + dot.PositionAndShape.RelativePosition.X;
            float abs_Y = absolute.Y + dot.PositionAndShape.RelativePosition.Y;
            MusicSymbol noteSymbol = MusicSymbol.DotSpritz;

            drawSymbol(noteSymbol, MusicSymbolDrawingStyle.Normal, new PointF_2D(abs_X, abs_Y));
        }

        /// <summary>
        /// Uses each dot's own absolute position and the note's scale factor, so dots match the
        /// size of their note.
        /// </summary>
        private void drawDot(PsGraphicalNote note)
        {
            List<MusicalScore.Graphical.NoteElements.Dot> dots = note.Dots;
            foreach (MusicalScore.Graphical.NoteElements.Dot dot in dots)
            {
                PointF_2D abs = dot.PositionAndShape.AbsolutePosition;
                MusicSymbol noteSymbol = MusicSymbol.DotSpritz;

                drawSymbol(noteSymbol, MusicSymbolDrawingStyle.Normal, abs, note.scaleFactor);
            }
        }

        /// <summary>
        /// Draws the accidental glyph at its absolute position; callers pass a scale other than 1
        /// only for scaled notes.
        /// </summary>
        private void drawAccidental(MusicalScore.Graphical.NoteElements.Accidental accidental, float scaleFactor = 1f)
        {
            PointF_2D abs = accidental.PositionAndShape.AbsolutePosition;
            MusicSymbol accidentalSymbol = accidental.GetMusicSymbol;

            drawSymbol(accidentalSymbol, MusicSymbolDrawingStyle.Normal, abs, scaleFactor);
        }

        /// <summary>
        /// Draws a stem as a vertical rectangle of the configured stem width, shifted right by half
        /// that width so it lies beside the x coordinate. A stem of length 0 draws nothing.
        /// </summary>
        private void drawStem(PsGraphicalNote note)
        {
            MusicalScore.Graphical.NoteElements.Stem noteStem = note.NoteStem;
            // don't draw stems of zero length, looks silly
            if (noteStem.Length == 0) return;

            float elementThickness = rules.StemWidth;

            PointF_2D start, end;
            // For downward stems, start and end are swapped, so the rectangle is always built from
            // the stem's EndPoint to its StartPoint in that case.
            if (noteStem.Direction == MusicalScore.Graphical.NoteElements.StemEnum.down)
            {
                start = new PointF_2D(noteStem.EndPoint.X + note.PositionAndShape.AbsolutePosition.X + (rules.StemWidth / 2), noteStem.EndPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
                end = new PointF_2D(noteStem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X + (rules.StemWidth / 2), +noteStem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
            }
            else
            {
                start = new PointF_2D(noteStem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X + (rules.StemWidth / 2), noteStem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
                end = new PointF_2D(noteStem.EndPoint.X + note.PositionAndShape.AbsolutePosition.X + (rules.StemWidth / 2), noteStem.EndPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
            }

            GraphicalLine stemLine = new GraphicalLine(start, end, elementThickness,
                                    0);
            // A stem color overrides the line's color id 0 given above.
            if (noteStem.Color != null)
            {
                stemLine.Color = noteStem.Color.Value;
            }

            drawLineAsVerticalRectangle(stemLine, 6);
        }

        /// <summary>
        /// Draws a stem's outline as a polygon of stem width BorderMarginRight and the stem's
        /// length, extending down from StartPoint for up stems and up from it for down stems. Any
        /// other direction leaves the array empty.
        /// </summary>
        private void drawStemBoundingBox(MusicalScore.Graphical.NoteElements.Stem stem, PsGraphicalNote note)
        {
            PointF_2D[] pts = new PointF_2D[4];
            if (stem.Direction == MusicalScore.Graphical.NoteElements.StemEnum.up)
            {
                pts[0] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
                pts[1] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X + stem.PositionAndShape.BorderMarginRight,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
                pts[2] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X + stem.PositionAndShape.BorderMarginRight,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y + stem.Length);
                pts[3] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y + stem.Length);
            }
            else if (stem.Direction == MusicalScore.Graphical.NoteElements.StemEnum.down)
            {
                pts[0] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
                pts[1] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X + stem.PositionAndShape.BorderMarginRight,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y);
                pts[2] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X + stem.PositionAndShape.BorderMarginRight,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y - stem.Length);
                pts[3] = new PointF_2D(stem.StartPoint.X + note.PositionAndShape.AbsolutePosition.X,
                                       stem.StartPoint.Y + note.PositionAndShape.AbsolutePosition.Y - stem.Length);
            }
            pts = applyScreenTransformation(pts);
            renderer.add(new Polygon2D(pts, 0), 6);
        }

        /// <summary>
        /// Turns each beam line into a filled parallelogram BeamWidth × scaleFactor tall, centered
        /// on the line and extended right by one stem width so it covers the last stem.
        /// </summary>
        private void drawBeam(MusicalScore.Graphical.NoteBindingElements.GraphicalBeam beam, float scaleFactor = 1f)
        {
            float stemWidth = rules.StemWidth;
            float beamWidthHalf = rules.BeamWidth / 2;

            PointF_2D abs = beam.Notes[0].ParentStaffEntry.ParentMeasure.PositionAndShape.AbsolutePosition;

            // if beam crossed measures then use MusicSystemAbsolute position
            if (beam.Crossed)
            {
                // Lines of a beam that crosses measures are relative to the system position
                // instead of the first note's measure.
                abs = beam.Notes[0].ParentStaffEntry.ParentMeasure.ParentStaffLine.ParentMusicSystem.PositionAndShape.AbsolutePosition;
            }

            // let gL get each graphical line (2 for single beam, 4 for double beam, 6 for triple)
            // and convert line squiggles into rectangles
            foreach (GraphicalLine gL in beam.Lines)
            {
                PointF_2D[] pts = new PointF_2D[4];
                float absX = abs.X;
                float absY = abs.Y;
                // For example, with BeamWidth 0.5 and scale 1, a line from (2, 3) to (6, 2) gives
                // corners at y 3.25 and 2.25 over x 2 to 6 plus the stem width.
                pts[0] = new PointF_2D(absX + gL.Start.X, absY + gL.Start.Y + beamWidthHalf * scaleFactor);
                pts[1] = new PointF_2D(absX + gL.End.X + stemWidth * scaleFactor, absY + gL.End.Y + beamWidthHalf * scaleFactor);
                pts[2] = new PointF_2D(pts[1].X, pts[1].Y - rules.BeamWidth * scaleFactor);
                pts[3] = new PointF_2D(pts[0].X, pts[0].Y - rules.BeamWidth * scaleFactor);
                pts = applyScreenTransformation(pts);
                
                renderer.add(new Polygon2D(pts, 0), 6);
            }
        }

        /// <summary>
        /// Draws the tail glyph on layer 6 with the given scale; a color applies only through the
        /// Normal style path of drawSymbol.
        /// </summary>
        private void drawTail(PointF_2D tailPosition, MusicSymbol tail, float scalingFactor = 1f, PSColor? color = null)
        {
            drawSymbol(tail, MusicSymbolDrawingStyle.Normal, tailPosition, scalingFactor, 6, color);
        }

        /// <summary>
        /// Outlines a tilted shape with four screen lines a–b–d–c–a. c and d are a and b shifted by
        /// width along the angle computed from the line's slope.
        /// </summary>
        private void drawLineAsTiltedRectangle(GraphicalLine line, PointF_2D absolute, int layer)
        {
            float width = line.Width;
            // For a vertical line, the division yields infinity, Atan returns π/2, and the shift
            // becomes about (0, width).
            double angle = Math.Atan((double)((line.End.Y - line.Start.Y) / (line.End.X - line.Start.X)));

            PointF_2D[] ptsRect = new PointF_2D[4];
            PointF_2D a = line.Start;
            PointF_2D b = line.End;

            float deltaX = (float)(width * Math.Cos(angle));
            float deltaY = (float)(width * Math.Sin(angle));
            PointF_2D c = new PointF_2D(a.X + deltaX, a.Y + deltaY);
            PointF_2D d = new PointF_2D(b.X + deltaX, b.Y + deltaY);
            // retain a and correct c, retain b and correct d
            a.X += absolute.X; a.Y += absolute.Y;
            c.X += absolute.X; c.Y += absolute.Y;
            b.X += absolute.X; b.Y += absolute.Y;
            d.X += absolute.X; d.Y += absolute.Y;

            renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(a),
                                    activeDrawingRegion.transformToScreenCoordinates(b), 0), layer);
            renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(b),
                                    activeDrawingRegion.transformToScreenCoordinates(d), 0), layer);
            renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(d),
                                    activeDrawingRegion.transformToScreenCoordinates(c), 0), layer);
            renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(c),
                                    activeDrawingRegion.transformToScreenCoordinates(a), 0), layer);
        }

        /// <summary>
        /// Debug outline of the staff line's sky line on layer 8 with color 9. The sampled array
        /// becomes a step curve: index i lies at i / SamplingUnit units from the staff start, and
        /// each change in value adds a horizontal run followed by a vertical step.
        /// </summary>
        protected override void drawSkyLine(StaffLine staffLine)
        {
            float[] skyLine = staffLine.SkyLine;
            List<int> nonNegativeSkyLineIndices = new List<int>();

            // Only indices where the value differs from the last recorded value are kept, starting
            // from 0. Using < and > instead of != means NaN entries never count as a change.
            float lastUnit = 0;
            for (int i = 0; i < skyLine.Length; i++)
            {
                if (skyLine[i] < lastUnit || skyLine[i] > lastUnit)
                {
                    nonNegativeSkyLineIndices.Add(i);
                    lastUnit = skyLine[i];
                }
            }

            PointF_2D staffLinePosition = staffLine.PositionAndShape.AbsolutePosition;
            if (nonNegativeSkyLineIndices.Count > 0)
            {
                float samplingUnit = rules.SamplingUnit;

                PointF_2D firstStart = new PointF_2D(staffLinePosition.X, staffLinePosition.Y);
                // For example, with SamplingUnit 3, a first change at index 6 draws the opening
                // flat run from the staff start to 2 units along.
                PointF_2D firstEnd = new PointF_2D((nonNegativeSkyLineIndices[0] / samplingUnit) + staffLinePosition.X, staffLinePosition.Y);
                renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(firstStart),
                                        activeDrawingRegion.transformToScreenCoordinates(firstEnd), 9), 8);

                if (skyLine[0] >= 0)
                {
                    PointF_2D start = new PointF_2D((nonNegativeSkyLineIndices[0] / samplingUnit) + staffLinePosition.X, staffLinePosition.Y);
                    PointF_2D end = new PointF_2D((nonNegativeSkyLineIndices[0] / samplingUnit) + staffLinePosition.X, staffLinePosition.Y + skyLine[nonNegativeSkyLineIndices[0]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 9), 8);
                }
                // Each pair of recorded indices adds a horizontal run at the earlier height and a
                // vertical step to the later height at the later x.
                for (int i = 1; i < nonNegativeSkyLineIndices.Count; i++)
                {
                    PointF_2D start = new PointF_2D(nonNegativeSkyLineIndices[i - 1] / samplingUnit
                                        + staffLinePosition.X, staffLinePosition.Y
                                        + skyLine[nonNegativeSkyLineIndices[i - 1]]);
                    PointF_2D end = new PointF_2D(nonNegativeSkyLineIndices[i] / samplingUnit
                                        + staffLinePosition.X, staffLinePosition.Y
                                        + skyLine[nonNegativeSkyLineIndices[i - 1]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 9), 8);

                    start = new PointF_2D(nonNegativeSkyLineIndices[i] / samplingUnit
                                    + staffLinePosition.X, staffLinePosition.Y
                                    + skyLine[nonNegativeSkyLineIndices[i - 1]]);
                    end = new PointF_2D(nonNegativeSkyLineIndices[i] / samplingUnit
                                    + staffLinePosition.X, staffLinePosition.Y
                                    + skyLine[nonNegativeSkyLineIndices[i]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 9), 8);
                }
                // The final run goes from the last recorded index to the staff's full width at
                // that height.
                if (nonNegativeSkyLineIndices[nonNegativeSkyLineIndices.Count - 1] < skyLine.Length)
                {
                    PointF_2D start = new PointF_2D(nonNegativeSkyLineIndices[nonNegativeSkyLineIndices.Count - 1] / samplingUnit
                                        + staffLinePosition.X, staffLinePosition.Y
                                        + skyLine[nonNegativeSkyLineIndices[nonNegativeSkyLineIndices.Count - 1]]);
                    PointF_2D end = new PointF_2D(staffLinePosition.X + staffLine.PositionAndShape.Size.Width, staffLinePosition.Y
                                    + skyLine[nonNegativeSkyLineIndices[nonNegativeSkyLineIndices.Count - 1]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 9), 8);
                }
                else
                {
                    PointF_2D start = new PointF_2D(nonNegativeSkyLineIndices[nonNegativeSkyLineIndices.Count - 1] / samplingUnit
                                        + staffLinePosition.X, staffLinePosition.Y);
                    PointF_2D end = new PointF_2D(staffLinePosition.X + staffLine.PositionAndShape.Size.Width, staffLinePosition.Y);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 9), 8);
                }
            }
            else
            {
                // When every sample equals 0, the sky line is drawn as one flat line along the
                // staff's top.
                PointF_2D start = new PointF_2D(staffLinePosition.X, staffLinePosition.Y);
                PointF_2D end = new PointF_2D(staffLinePosition.X + staffLine.PositionAndShape.Size.Width, staffLinePosition.Y);
                renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                        activeDrawingRegion.transformToScreenCoordinates(end), 9), 8);
            }
        }

        /// <summary>
        /// Debug outline of the bottom line in the same step form, on layer 8 with color 10, using
        /// 4 as the starting reference instead of 0.
        /// </summary>
        protected override void drawBottomLine(StaffLine staffLine)
        {
            float[] bottomLine = staffLine.BottomLine;
            List<int> nonNegativeBottomLineIndices = new List<int>();
            float lastUnit = 4;
            for (int i = 0; i < bottomLine.Length; i++)
            {
                if (bottomLine[i] < lastUnit || bottomLine[i] > lastUnit)
                {
                    nonNegativeBottomLineIndices.Add(i);
                    lastUnit = bottomLine[i];
                }

            }

            PointF_2D staffLinePosition = staffLine.PositionAndShape.AbsolutePosition;
            float staffHeight = rules.StaffHeight;

            if (nonNegativeBottomLineIndices.Count > 0)
            {
                float samplingUnit = rules.SamplingUnit;
                // When the first sample is above 4, the opening run is drawn along the staff's
                // top. Otherwise it runs along y + StaffHeight and then drops or rises to the
                // first recorded height.
                if (bottomLine[0] > 4)
                {
                    PointF_2D start = new PointF_2D(staffLinePosition.X, staffLinePosition.Y);
                    PointF_2D end = new PointF_2D(nonNegativeBottomLineIndices[0] / samplingUnit + staffLinePosition.X, staffLinePosition.Y);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 10), 8);
                }
                else
                {
                    PointF_2D start = new PointF_2D(staffLinePosition.X, staffLinePosition.Y + staffHeight);
                    PointF_2D end = new PointF_2D(staffLinePosition.X + nonNegativeBottomLineIndices[0] / samplingUnit, staffLinePosition.Y + staffHeight);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 10), 8);

                    PointF_2D topPt = new PointF_2D(staffLinePosition.X + nonNegativeBottomLineIndices[0] / samplingUnit, staffLinePosition.Y + staffHeight);
                    PointF_2D bottomPt = new PointF_2D(staffLinePosition.X + nonNegativeBottomLineIndices[0] / samplingUnit, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[0]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(topPt),
                                            activeDrawingRegion.transformToScreenCoordinates(bottomPt), 10), 8);
                }
                // Same stepping as the sky line: a horizontal run at the previous height, then a
                // vertical step at the new index.
                for (int i = 1; i < nonNegativeBottomLineIndices.Count; i++)
                {
                    PointF_2D start = new PointF_2D(nonNegativeBottomLineIndices[i - 1] / samplingUnit + staffLinePosition.X, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[i - 1]]);
                    PointF_2D end = new PointF_2D(nonNegativeBottomLineIndices[i] / samplingUnit + staffLinePosition.X, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[i - 1]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 10), 8);

                    PointF_2D topPt = new PointF_2D(nonNegativeBottomLineIndices[i] / samplingUnit + staffLinePosition.X, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[i - 1]]);
                    PointF_2D bottomPt = new PointF_2D(nonNegativeBottomLineIndices[i] / samplingUnit + staffLinePosition.X, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[i]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(topPt),
                                            activeDrawingRegion.transformToScreenCoordinates(bottomPt), 10), 8);
                }
                if (nonNegativeBottomLineIndices[nonNegativeBottomLineIndices.Count - 1] < bottomLine.Length)
                {
                    PointF_2D start = new PointF_2D(nonNegativeBottomLineIndices[nonNegativeBottomLineIndices.Count - 1] / samplingUnit + staffLinePosition.X, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[nonNegativeBottomLineIndices.Count - 1]]);
                    PointF_2D end = new PointF_2D(staffLinePosition.X + staffLine.PositionAndShape.Size.Width, staffLinePosition.Y + bottomLine[nonNegativeBottomLineIndices[nonNegativeBottomLineIndices.Count - 1]]);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 10), 8);
                }
                else
                {
                    PointF_2D start = new PointF_2D(nonNegativeBottomLineIndices[nonNegativeBottomLineIndices.Count - 1] / samplingUnit + staffLinePosition.X, staffLinePosition.Y + staffHeight);
                    PointF_2D end = new PointF_2D(staffLinePosition.X + staffLine.PositionAndShape.Size.Width, staffLinePosition.Y + staffHeight);
                    renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                            activeDrawingRegion.transformToScreenCoordinates(end), 10), 8);
                }
            }
            else
            {
                // When every sample equals 4, the bottom line is drawn as one flat line at y +
                // StaffHeight.
                PointF_2D start = new PointF_2D(staffLinePosition.X, staffLinePosition.Y + staffHeight);
                PointF_2D end = new PointF_2D(staffLinePosition.X + staffLine.PositionAndShape.Size.Width, staffLinePosition.Y + staffHeight);
                renderer.add(new Line2D(activeDrawingRegion.transformToScreenCoordinates(start),
                                        activeDrawingRegion.transformToScreenCoordinates(end), 10), 8);
            }
        }

        #endregion

        #region Debugging


        /// <summary>
        /// Watermarks only even-numbered measures from 2 up, i.e. measures 2, 4, 6 and so on. Each
        /// gets a filled rectangle of the measure's right border by the staff height with color 15,
        /// plus a centered label, both on layer 8.
        /// </summary>
        private void drawWatermark(GraphicalMeasure measure, BoundingBox measurePSI, string watermarkText)
        {
            if (measure.parentSourceMeasure != null)
            {
                if (measure.parentSourceMeasure.MeasureNumber > 1 && measure.parentSourceMeasure.MeasureNumber % 2 == 0)
                {
                    PointF_2D size = new PointF_2D(measurePSI.BorderRight, rules.StaffHeight);
                    GraphicalRectangle gr = new GraphicalRectangle(new PointF_2D(), size, null, 15);
                    gr.PositionAndShape.AbsolutePosition = measurePSI.AbsolutePosition;
                    drawRectangle(gr, 8);

                    Label label = new Label(watermarkText, TextAlignment.CenterCenter, Fonts.Times);
                    label.Color = PSColor.Black;
                    // 1.3 is the label's font height in units, passed to the GraphicalLabel; its
                    // borders are set before its position.
                    GraphicalLabel glabel = new GraphicalLabel(label, 1.3f, label.TextAlignment, null);
                    glabel.setLabelPositionAndShapeBorders();
                    // The label is anchored at the rectangle's middle, matching its CenterCenter
                    // alignment.
                    glabel.PositionAndShape.AbsolutePosition = new PointF_2D(
                                                    measurePSI.AbsolutePosition.X + measurePSI.BorderRight / 2,
                                                    measurePSI.AbsolutePosition.Y + rules.StaffHeight / 2);
                    drawLabel(glabel, 8);
                }
            }
        }

        /// <summary>
        /// Outlines a bounding box from its absolute position and borders on layer 5 with color 11,
        /// then repeats for every child, so one call outlines the whole subtree.
        /// </summary>
        private void drawPositionAndShapeInfos(BoundingBox psi)
        {
            PointF_2D[] pts = new PointF_2D[4];
            pts[0] = new PointF_2D(psi.AbsolutePosition.X + psi.BorderLeft,
                                   psi.AbsolutePosition.Y + psi.BorderTop);
            pts[1] = new PointF_2D(psi.AbsolutePosition.X + psi.BorderRight,
                                   psi.AbsolutePosition.Y + psi.BorderTop);
            pts[2] = new PointF_2D(psi.AbsolutePosition.X + psi.BorderRight,
                                   psi.AbsolutePosition.Y + psi.BorderBottom);
            pts[3] = new PointF_2D(psi.AbsolutePosition.X + psi.BorderLeft,
                                   psi.AbsolutePosition.Y + psi.BorderBottom);
            pts = applyScreenTransformation(pts);
            renderer.add(new Polygon2D(pts, 11), 5);

            foreach (BoundingBox childPsi in psi.ChildElements)
            {
                drawPositionAndShapeInfos(childPsi);
            }
        }

        /// <summary>
        /// Outlines a box's borders around a given position instead of its own absolute position;
        /// one level only.
        /// </summary>
        private void drawBoundingBox(BoundingBox psi, PointF_2D pos)
        {
            PointF_2D[] pts = new PointF_2D[4];
            pts[0] = new PointF_2D(pos.X + psi.BorderLeft,
                                   pos.Y + psi.BorderTop);
            pts[1] = new PointF_2D(pos.X + psi.BorderRight,
                                   pos.Y + psi.BorderTop);
            pts[2] = new PointF_2D(pos.X + psi.BorderRight,
                                   pos.Y + psi.BorderBottom);
            pts[3] = new PointF_2D(pos.X + psi.BorderLeft,
                                   pos.Y + psi.BorderBottom);
            pts = applyScreenTransformation(pts);
            renderer.add(new Polygon2D(pts, 11), 5);
        }

        /// <summary>
        /// Like drawBoundingBox, but uses the margin borders, giving the outer box that includes
        /// margins.
        /// </summary>
        private void drawMarginBoundingBox(BoundingBox psi, PointF_2D pos)
        {
            PointF_2D[] pts = new PointF_2D[4];
            pts[0] = new PointF_2D(pos.X + psi.BorderMarginLeft,
                                   pos.Y + psi.BorderMarginTop);
            pts[1] = new PointF_2D(pos.X + psi.BorderMarginRight,
                                   pos.Y + psi.BorderMarginTop);
            pts[2] = new PointF_2D(pos.X + psi.BorderMarginRight,
                                   pos.Y + psi.BorderMarginBottom);
            pts[3] = new PointF_2D(pos.X + psi.BorderMarginLeft,
                                   pos.Y + psi.BorderMarginBottom);
            pts = applyScreenTransformation(pts);
            renderer.add(new Polygon2D(pts, 11), 5);
        }

        /// <summary>
        /// Outlines a staff entry's border box at its own absolute position, one level only.
        /// </summary>
        private void drawStaffEntryBoundingBox(PsStaffEntry staffEntry)
        {
            BoundingBox psi = staffEntry.PositionAndShape;
            PointF_2D pos = psi.AbsolutePosition;
            PointF_2D[] pts = new PointF_2D[4];
            pts[0] = new PointF_2D(pos.X + psi.BorderLeft,
                                   pos.Y + psi.BorderTop);
            pts[1] = new PointF_2D(pos.X + psi.BorderRight,
                                   pos.Y + psi.BorderTop);
            pts[2] = new PointF_2D(pos.X + psi.BorderRight,
                                   pos.Y + psi.BorderBottom);
            pts[3] = new PointF_2D(pos.X + psi.BorderLeft,
                                   pos.Y + psi.BorderBottom);
            pts = applyScreenTransformation(pts);
            renderer.add(new Polygon2D(pts, 11), 5);
        }

        /// <summary>
        /// Outlines a staff entry's margin box at its own absolute position.
        /// </summary>
        private void drawStaffEntryMarginBoundingBox(PsStaffEntry staffEntry)
        {
            BoundingBox psi = staffEntry.PositionAndShape;
            PointF_2D pos = psi.AbsolutePosition;
            PointF_2D[] pts = new PointF_2D[4];
            pts[0] = new PointF_2D(pos.X + psi.BorderMarginLeft,
                                   pos.Y + psi.BorderMarginTop);
            pts[1] = new PointF_2D(pos.X + psi.BorderMarginRight,
                                   pos.Y + psi.BorderMarginTop);
            pts[2] = new PointF_2D(pos.X + psi.BorderMarginRight,
                                   pos.Y + psi.BorderMarginBottom);
            pts[3] = new PointF_2D(pos.X + psi.BorderMarginLeft,
                                   pos.Y + psi.BorderMarginBottom);
            pts = applyScreenTransformation(pts);
            renderer.add(new Polygon2D(pts, 11), 5);
        }

        /// <summary>
        /// Moves the label's anchor by a fraction of its bounding size chosen by the text
        /// alignment, then outlines a box of that size from the moved point. Alignments not listed,
        /// as well as UpRight, leave the anchor unchanged.
        /// </summary>
        private void drawLabelBoundingBox(MusicalScore.Graphical.Primitives.GraphicalSheetLabel label)
        {
            TextAlignment alignment = label.Label.TextAlignment;

            PointF_2D pos = new PointF_2D(label.PositionAndShape.AbsolutePosition.X, label.PositionAndShape.AbsolutePosition.Y);
            SizeF_2D boundSize = new SizeF_2D(label.PositionAndShape.BoundingRectangle.Width, label.PositionAndShape.BoundingRectangle.Height);
            switch (alignment)
            {
                case TextAlignment.UpLeft:
                    pos.X -= boundSize.Width / 2;
                    pos.Y -= boundSize.Height;
                    break;
                case TextAlignment.CenterCenter:
                    pos.X -= boundSize.Width / 2;
                    pos.Y -= boundSize.Height / 2;
                    break;
                case TextAlignment.UpCenter:
                    pos.X -= boundSize.Width / 2;
                    break;
                case TextAlignment.MiddleLeft:
                    pos.Y -= boundSize.Height;
                    break;
                case TextAlignment.DownLeft:
                    pos.Y -= boundSize.Height / 2;
                    break;
                case TextAlignment.UpRight:
                    break;
                case TextAlignment.DownRight:
                    pos.X -= boundSize.Width;
                    pos.Y -= boundSize.Height;
                    break;
                case TextAlignment.MiddleRight:
                    pos.X -= boundSize.Width;
                    pos.Y -= boundSize.Height / 2;
                    break;
                case TextAlignment.DownCenter:
                    pos.X -= boundSize.Width;
                    break;

            }

            PointF_2D[] polyPts = new PointF_2D[4];
            polyPts[0] = new PointF_2D(pos.X, pos.Y);
            polyPts[1] = new PointF_2D(pos.X + boundSize.Width, pos.Y);
            polyPts[2] = new PointF_2D(pos.X + boundSize.Width, pos.Y + boundSize.Height);
            polyPts[3] = new PointF_2D(pos.X, pos.Y + boundSize.Height);
            polyPts = applyScreenTransformation(polyPts);
            renderer.add(new Polygon2D(polyPts, 11), 5);
        }

        /// <summary>
        /// Same alignment shifting as drawLabelBoundingBox, applied to the margin rectangle's size.
        /// </summary>
        private void drawLabelMarginBoundingBox(MusicalScore.Graphical.Primitives.GraphicalSheetLabel label)
        {
            TextAlignment alignment = label.Label.TextAlignment;

            PointF_2D pos = new PointF_2D(label.PositionAndShape.AbsolutePosition.X, label.PositionAndShape.AbsolutePosition.Y);
            SizeF_2D boundSize = new SizeF_2D(label.PositionAndShape.BoundingMarginRectangle.Width, label.PositionAndShape.BoundingMarginRectangle.Height);
            switch (alignment)
            {
                case TextAlignment.UpLeft:
                    pos.X -= boundSize.Width / 2;
                    pos.Y -= boundSize.Height;
                    break;
                case TextAlignment.CenterCenter:
                    pos.X -= boundSize.Width / 2;
                    pos.Y -= boundSize.Height / 2;
                    break;
                case TextAlignment.UpCenter:
                    pos.X -= boundSize.Width / 2;
                    break;
                case TextAlignment.MiddleLeft:
                    pos.Y -= boundSize.Height;
                    break;
                case TextAlignment.DownLeft:
                    pos.Y -= boundSize.Height / 2;
                    break;
                case TextAlignment.UpRight:
                    break;
                case TextAlignment.DownRight:
                    pos.X -= boundSize.Width;
                    pos.Y -= boundSize.Height;
                    break;
                case TextAlignment.MiddleRight:
                    pos.X -= boundSize.Width;
                    pos.Y -= boundSize.Height / 2;
                    break;
                case TextAlignment.DownCenter:
                    pos.X -= boundSize.Width;
                    break;

            }

            PointF_2D[] polyPts = new PointF_2D[4];
            polyPts[0] = new PointF_2D(pos.X, pos.Y);
            polyPts[1] = new PointF_2D(pos.X + boundSize.Width, pos.Y);
            polyPts[2] = new PointF_2D(pos.X + boundSize.Width, pos.Y + boundSize.Height);
            polyPts[3] = new PointF_2D(pos.X, pos.Y + boundSize.Height);
            polyPts = applyScreenTransformation(polyPts);
            renderer.add(new Polygon2D(polyPts, 11), 5);
        }

        /// <summary>
        /// Explicit interface member that forwards to the inherited two-argument
        /// drawLineAsVerticalRectangle, so callers holding an IMusicSheetDrawer can draw a line as
        /// a vertical rectangle.
        /// </summary>
        void IMusicSheetDrawer.drawLineAsVerticalRectangle(GraphicalLine line, int layer) => drawLineAsVerticalRectangle(line, layer);

        #endregion
    }
}
