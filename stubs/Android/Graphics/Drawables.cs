// Stand-in for Android.Graphics.Drawables (Mono.Android): something that draws itself into bounds on a canvas:
// a bitmap, a plain colour, or a filled shape; a colour filter tints it.
namespace Android.Graphics.Drawables
{
    public partial class Drawable : Java.Lang.Object
    {
        public Rect Bounds { get; set; } = new Rect();
        public Color? ColorFilter { get; private set; }

        public void SetBounds(int left, int top, int right, int bottom) => Bounds = new Rect(left, top, right, bottom);

        /// <summary>
        /// The mode is ignored, though Android blends the colour by it; the colour drawables here
        /// paint the filter colour in place of their own.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;

        public void ClearColorFilter() => ColorFilter = null;

        public virtual void Draw(Canvas canvas) { }
    }

    public partial class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public override void Draw(Canvas canvas) => canvas.DrawBitmap(Bitmap, null, Bounds, null);
    }

    public partial class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; set; }
        public override void Draw(Canvas canvas) => canvas.DrawRect(Bounds, new Paint { Color = ColorFilter ?? Color });
    }

    public partial class GradientDrawable : Drawable
    {
        private Color _color = Color.Transparent;
        public void SetColor(int argb) => _color = new Color(argb);
        public override void Draw(Canvas canvas) => canvas.DrawRect(Bounds, new Paint { Color = ColorFilter ?? _color });
    }
}
