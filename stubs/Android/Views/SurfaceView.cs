// Stand-in for Android.Views SurfaceView and ISurfaceHolder (Mono.Android): the surface is a bitmap of the
// view's size; LockCanvas hands out a canvas on it and UnlockCanvasAndPost shows it: the view then draws
// that bitmap (and it can be saved as PNG through Surface).
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
    public interface ISurfaceHolder
    {
        Canvas LockCanvas();
        void UnlockCanvasAndPost(Canvas canvas);
    }

    public partial class SurfaceView : View
    {
        private readonly SurfaceHolder _holder;

        public SurfaceView(Context context) : base(context) { _holder = new SurfaceHolder(this); }
        public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs) { _holder = new SurfaceHolder(this); }
        public SurfaceView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { _holder = new SurfaceHolder(this); }

        public ISurfaceHolder Holder => _holder;

        /// <summary>The last frame posted, or null before the first one.</summary>
        public Bitmap Surface { get; private set; }

        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            lock (_holder)
                if (Surface != null)
                    canvas.DrawBitmap(Surface, 0, 0, null);
        }

        private class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
        {
            private readonly SurfaceView _view;
            private Bitmap _drawing;

            public SurfaceHolder(SurfaceView view) { _view = view; }

            /// <summary>Null while the view has no size, as while Android's surface does not exist.</summary>
            public Canvas LockCanvas()
            {
                if (_view.Width <= 0 || _view.Height <= 0)
                    return null;
                System.Threading.Monitor.Enter(this);
                _drawing = Bitmap.CreateBitmap(_view.Width, _view.Height, Bitmap.Config.Argb8888);
                if (_view.Surface != null)
                    new Canvas(_drawing).DrawBitmap(_view.Surface, 0, 0, null);
                return new Canvas(_drawing);
            }

            public void UnlockCanvasAndPost(Canvas canvas)
            {
                _view.Surface = _drawing;
                System.Threading.Monitor.Exit(this);
            }
        }
    }
}
