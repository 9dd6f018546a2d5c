// Stand-in for the UI side of Android.Views.View and ViewGroup (Mono.Android): alpha and the property animator,
// view animations, system UI flags, the end of inflation, focusability of descendants, and a group drawing its
// visible children at their places.
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Views.Animations;

namespace Android.Views
{
    public partial class View
    {
        public float Alpha { get; set; } = 1;
        public bool Clickable { get; set; } = true;
        public StatusBarVisibility SystemUiVisibility { get; set; }
        public Animation Animation { get; private set; }

        // layout attributes read from the layout XML (see ViewLayout)
        internal float LayoutWeight;
        internal GravityFlags LayoutGravity;
        internal int Padding;

        protected internal virtual void OnFinishInflate() { }

        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        public void StartAnimation(Animation animation)
        {
            Animation?.Cancel();
            Animation = animation;
            animation.Start(this);
        }

        public void ClearAnimation()
        {
            Animation animation = Animation;
            Animation = null;
            animation?.Cancel();
        }
    }

    public partial class ViewGroup
    {
        public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;

        internal IEnumerable<View> Children() => Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();

        /// <summary>Draws the group, then each visible child moved to its place.</summary>
        public override void Draw(Canvas canvas)
        {
            base.Draw(canvas);
            foreach (View child in Children().Where(c => c.Visibility == ViewStates.Visible && c.Alpha > 0 && c.Width > 0 && c.Height > 0))
            {
                canvas.Save();
                canvas.Translate(child.Left, child.Top);
                canvas.ClipRect(0, 0, child.Width, child.Height);
                child.Draw(canvas);
                canvas.Restore();
            }
        }
    }

    /// <summary>Animates view properties; this host shows the end state when the animation starts.</summary>
    public class ViewPropertyAnimator : Java.Lang.Object
    {
        private readonly View _view;
        private float? _alpha;

        internal ViewPropertyAnimator(View view) { _view = view; }

        public ViewPropertyAnimator Alpha(float value) { _alpha = value; return this; }
        public ViewPropertyAnimator SetDuration(long duration) => this;
        public ViewPropertyAnimator SetListener(Java.Lang.Object listener) => this;

        public void Start()
        {
            if (_alpha.HasValue) _view.Alpha = _alpha.Value;
        }
    }
}
