/*
 * Wraps a SurfaceView that the display code draws into: PrepareCanvas locks the surface's canvas,
 * and FinalizeCanvas must then unlock and post it. Size and visibility changes are passed on
 * through two settable delegates.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace AndroidCommons
{
    public class AndroidMusicSheetCanvasManager : SurfaceView
    {
        /// <summary>
        /// Constructors that take attributes, as used when the view is inflated from a layout.
        /// </summary>
        public AndroidMusicSheetCanvasManager(Context context, IAttributeSet attrs) :
            base(context, attrs)
        {
           
        }

        public AndroidMusicSheetCanvasManager(Context context, IAttributeSet attrs, int defStyle) :
            base(context, attrs, defStyle)
        {
           
        }

        public Canvas PrepareCanvas()
        {
            // May return null while the surface is not ready; a non-null canvas has to go back
            // through FinalizeCanvas.
            return this.Holder.LockCanvas();
        }

        public delegate void SizeChangedDelegate(int w, int h);

        public delegate void VisibilityChangedDelegate(bool visible);

        public SizeChangedDelegate SizeChanged { get; set; }

        public VisibilityChangedDelegate VisibilityChanged { get; set; }

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);
            try
            {
                // Zero sizes, such as those reported during layout, are not forwarded.
                if ((w > 0 && h > 0) && (this.SizeChanged != null))
                {
                    SizeChanged(w, h);           
                }
            }
            catch (System.Exception e)
            {
                // A failing listener is logged rather than thrown out of the layout pass.
                Logger.DefaultLogger?.logError(LogLevel.Error, "AndroidMusicSheetCanvasManager.OnSizeChanged", e);
            };
        }

        protected override void OnVisibilityChanged(View changedView, ViewStates visibility)
        {
            base.OnVisibilityChanged(changedView, visibility);
            if (VisibilityChanged != null)
            {
                // Invisible and Gone both report false.
                VisibilityChanged(visibility == ViewStates.Visible); 
            }
        }

        public void FinalizeCanvas(Canvas canvas)
        {
            Holder.UnlockCanvasAndPost(canvas);
        }
    }
}
