/*
 * Connects the platform-neutral sheet display logic to an Android surface. SetCanvasManager
 * attaches a surface view, and createRenderers builds the screen and thumbnail renderers.
 * setComponents supplies the display logic that doRendering later asks to render. Each frame locks
 * the surface canvas, clears it to white, hands it to the renderer and posts it back. Size changes
 * from the view update the cached display size and go on to the display logic and interaction
 * manager, and a view becoming visible asks the core for a redraw.
 */
using System;
using System.Collections.Generic;
using AndroidCommons.Core;
using Android.Views;
using Android.Graphics;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScoreVisualization;
using SolnoLor.MusicalScoreVisualization.Drawing;
using SolnoLor.RenderingCommon;
using AndroidCommons.Rendering;
using Android.Content.Res;

namespace AndroidCommons
{
    public class AndroidMusicSheetDisplay : IMusicSheetDisplay
    {
        private AndroidCore _androidCore;
        private AndroidRenderer _renderer;
        private AndroidImageRenderer _imageRenderer;
        private AndroidDisplayInteractionManager _displayInteractionManager;
        private MusicSheetDisplayLogic _sheetDisplayLogic;
        /// <summary>
        /// Layer count given to the on-screen renderer, separate from the per-graphical-layer
        /// count.
        /// </summary>
        private const int _numMasterLayers = 2; 
        private AndroidMusicSheetCanvasManager _canvasManager;
        /// <summary>
        /// Stays at its default until the view reports a size or a display property fills it from
        /// system metrics.
        /// </summary>
        private SizeF_2D _size; 

        public AndroidMusicSheetDisplay(AndroidCore androidCore) : base()
        {
            _androidCore = androidCore;
            // Fixed pixel heights reserved above and below the sheet, passed along with every size
            // change.
            TopBarHeightInPixel = 170;
            BottomBarHeightInPixel = 0;
            _displayInteractionManager = new AndroidDisplayInteractionManager(_androidCore);
        }

        public IImageRenderer PreviewImageRenderer { get { return _imageRenderer; } }

        public ICanvasRenderer Renderer { get { return _renderer; } }

        public AbstractDisplayInteractionManager DisplayInteractionManager { get { return this._displayInteractionManager; } }

        public void SetCanvasManager(AndroidMusicSheetCanvasManager canvasManager)
        {
            if (_canvasManager != null)
            {
                _canvasManager.SizeChanged -= sizeChanged;
                _canvasManager.VisibilityChanged -= visibilityChanged;
            }
            _canvasManager = canvasManager;
            _canvasManager.SizeChanged += sizeChanged;
            _canvasManager.VisibilityChanged += visibilityChanged;
            // Raises the visibility delegate once right away, so an already visible view triggers
            // a redraw without waiting for a change.
            _canvasManager.VisibilityChanged(_canvasManager.Visibility == ViewStates.Visible);
            _displayInteractionManager.SetView(_canvasManager);
        }

        public void createRenderers(SizeF_2D thumbnailImageSize, IFontManager tmh)
        {
            // Both renderers share one list of paints, with one paint per render style.
            List<Paint> cPaints = CanvasPaintFactory.createPaints();
            int numLayers = System.Enum.GetValues(typeof(GraphicalLayers)).Length;
            // Convert.ToInt32 rounds to the nearest whole number, so a width of 99.6 pixels
            // becomes 100.
            _imageRenderer = new AndroidImageRenderer(Convert.ToInt32(thumbnailImageSize.Width),
                Convert.ToInt32(thumbnailImageSize.Height), cPaints, tmh, numLayers);
            _renderer = new AndroidRenderer(_numMasterLayers, cPaints, tmh, numLayers);
        }

        public void setComponents(MusicSheetDisplayLogic displayLogic)
        {
            _sheetDisplayLogic = displayLogic;
        }

        public float DisplayWidthInPixel
        {
            get {
                // Falls back to the whole screen's metrics while no view size has been reported;
                // after that, the cached value is returned.
                if (_size.Equals(default(SizeF_2D)))
                {
                    _size.Width = Android.Content.Res.Resources.System.DisplayMetrics.WidthPixels;
                    _size.Height = Android.Content.Res.Resources.System.DisplayMetrics.HeightPixels;
                }
                return _size.Width;
            }
        }

        public float DisplayHeightInPixel
        {
            get
            {
                // Same lazy fill as the width, so whichever property is read first fills both
                // values.
                if (_size.Equals(default(SizeF_2D)))
                {
                    _size.Width = Android.Content.Res.Resources.System.DisplayMetrics.WidthPixels;
                    _size.Height = Android.Content.Res.Resources.System.DisplayMetrics.HeightPixels;
                }
                return _size.Height;
            }
        }

        public float TopBarHeightInPixel { get; private set; }
        public float BottomBarHeightInPixel { get; private set; }

        public bool doRendering()
        {
            var retVal = false;
            // Read once: SetCanvasManager may replace the view on the UI thread while a frame is drawn,
            // and the canvas must go back to the view that gave it.
            var canvasManager = _canvasManager;
            // Drawing is skipped while no view is attached or the view is not visible, and the
            // method then returns false.
            if (canvasManager != null && (canvasManager.Visibility == ViewStates.Visible))
            {
                Canvas canvas = canvasManager.PrepareCanvas();
                if (canvas != null)
                {
                    // Each frame starts from a white background because the locked canvas may
                    // still hold earlier content.
                    canvas.DrawColor(Color.White);
                    _renderer.SetCanvas(canvas);
                    try
                    {
                        _sheetDisplayLogic.RenderingManager.render();
                        retVal = true;
                    }
                    catch (Exception e)
                    {
                        Android.Util.Log.Error("SolnoLor", e.Message);
                    }
                    // Posted even when rendering failed, so a successful lock is always released.
                    canvasManager.FinalizeCanvas(canvas);
                }

            }
            // True only when a canvas was obtained and rendering finished without an exception.
            return retVal;
        }

        public float GetRelativeMemoryUsage()
        {
            long maxMem = Java.Lang.Runtime.GetRuntime().MaxMemory();
            // Ratio of the heap the runtime currently holds to the most it may grow to; 64 MB held
            // of a 256 MB limit gives 0.25.
            return (float)((double)Java.Lang.Runtime.GetRuntime().TotalMemory() / (double)maxMem);
        }

        private void sizeChanged(int w, int h)
        {
            // The size is cached even before the display logic is set, so the display properties
            // can report it later.
            _size.Width = w;
            _size.Height = h;
            // Forwarding waits for setComponents; the top and bottom bar heights are truncated to
            // whole pixels.
            if (_sheetDisplayLogic != null)
            {
                _sheetDisplayLogic.displaySizeChanged(new SizeF_2D(w, h), (int)TopBarHeightInPixel, (int)BottomBarHeightInPixel);
                _displayInteractionManager.displaySizeChanged(w,h);
            }
        }

        private void visibilityChanged(bool visible)
        {
            // Hiding the view does nothing; only becoming visible asks for a redraw.
            if (visible)
            {
                _androidCore.redrawGraphicalMusicSheet(false);
            }           
        }
    }
}
