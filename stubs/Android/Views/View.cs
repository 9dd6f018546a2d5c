// Stand-in for Android.Views View, ViewGroup, ViewStates, MotionEvent and ScaleGestureDetector (Mono.Android):
// a view with an id, a tag, a size set by layout, visibility, click/long-click/touch events raised by
// PerformClick/PerformLongClick/DispatchTouchEvent, and drawing onto a Canvas; a group holds child views.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public partial class View : Java.Lang.Object
    {
        private ViewStates _visibility = ViewStates.Visible;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyle) : this(context) { }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public Java.Lang.Object Tag { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewGroup Parent { get; internal set; }
        public Drawable Background { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Left { get; private set; }
        public int Top { get; private set; }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;

        public virtual ViewStates Visibility
        {
            get => _visibility;
            set
            {
                if (_visibility == value)
                    return;
                _visibility = value;
                OnVisibilityChanged(this, value);
            }
        }

        /// <summary>Places the view; a new size is reported through OnSizeChanged.</summary>
        public void Layout(int l, int t, int r, int b)
        {
            int oldw = Width, oldh = Height;
            Left = l; Top = t; Width = r - l; Height = b - t;
            if (oldw != Width || oldh != Height)
                OnSizeChanged(Width, Height, oldw, oldh);
        }

        public virtual bool PerformClick()
        {
            if (Click == null)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        private bool _longClicked;

        public virtual bool PerformLongClick()
        {
            var args = new LongClickEventArgs(true);
            LongClick?.Invoke(this, args);
            return _longClicked = LongClick != null && args.Handled;
        }

        /// <summary>Touch handlers first; an Up that they leave unhandled is a click, as on Android, unless a long
        /// click since the Down was taken.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (e.ActionMasked == MotionEventActions.Down)
                _longClicked = false;
            var args = new TouchEventArgs(true, e);
            Touch?.Invoke(this, args);
            // Touch handlers run here even while Enabled is false, but Android calls a touch
            // listener only for an enabled view.
            if (Touch != null && args.Handled)
                return true;
            if (e.ActionMasked == MotionEventActions.Up && Enabled && !_longClicked)
                return PerformClick();
            return false;
        }

        public View FindViewById(int id) => FindViewTraversal(id);
        public T FindViewById<T>(int id) where T : View => FindViewTraversal(id) as T;
        protected internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

        /// <summary>
        /// Only this view's background and OnDraw are painted; unlike on Android, a ViewGroup here
        /// does not draw its children.
        /// </summary>
        public virtual void Draw(Canvas canvas)
        {
            if (Background != null)
            {
                Background.SetBounds(0, 0, Width, Height);
                Background.Draw(canvas);
            }
            OnDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas) { }

        /// <summary>
        /// Does nothing in this stub; on Android it schedules a redraw of the view.
        /// </summary>
        public virtual void Invalidate() { }

        public int[] DrawableState { get; private set; } = new int[0];

        public void RefreshDrawableState() => DrawableState = OnCreateDrawableState(0);

        /// <summary>
        /// Gives extraSpace zeros; Android's version also fills in states such as enabled and
        /// pressed.
        /// </summary>
        protected virtual int[] OnCreateDrawableState(int extraSpace) => new int[extraSpace];

        protected static int[] MergeDrawableStates(int[] baseState, int[] additionalState)
        {
            int used = Array.FindLastIndex(baseState, s => s != 0) + 1;
            // Copies only what fits after the last nonzero entry and drops the rest, where Android
            // throws when baseState is too short.
            Array.Copy(additionalState, 0, baseState, used, Math.Min(additionalState.Length, baseState.Length - used));
            return baseState;
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }

        protected virtual void OnVisibilityChanged(View changedView, ViewStates visibility) { }
    }

    public partial class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public int ChildCount => _children.Count;
        public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;
        public virtual void AddView(View child) => AddView(child, -1);

        public virtual void AddView(View child, int index)
        {
            // A child that already has a parent is added without complaint, where Android throws
            // an exception.
            if (index < 0) _children.Add(child); else _children.Insert(index, child);
            child.Parent = this;
        }

        public virtual void RemoveView(View child)
        {
            if (_children.Remove(child))
                child.Parent = null;
        }

        public virtual void RemoveAllViews()
        {
            foreach (View child in _children)
                child.Parent = null;
            _children.Clear();
        }

        protected internal override View FindViewTraversal(int id)
        {
            if (Id == id)
                return this;
            foreach (View child in _children)
            {
                View found = child.FindViewTraversal(id);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, PointerDown = 5, PointerUp = 6 }

    public class MotionEvent : Java.Lang.Object
    {
        private readonly float[] _x, _y;

        /// <summary>One event with one or more pointers (x, y pairs).</summary>
        public MotionEvent(MotionEventActions action, params float[] points)
        {
            Action = action;
            _x = new float[points.Length / 2];
            _y = new float[points.Length / 2];
            for (int i = 0; i < _x.Length; i++) { _x[i] = points[2 * i]; _y[i] = points[2 * i + 1]; }
        }

        /// <summary>
        /// downTime, eventTime and metaState are ignored in this stub.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new MotionEvent(action, x, y);

        public MotionEventActions Action { get; }
        public MotionEventActions ActionMasked => Action;
        public int PointerCount => _x.Length;
        public float GetX() => _x[0];
        public float GetY() => _y[0];
        public float GetX(int pointerIndex) => _x[pointerIndex];
        public float GetY(int pointerIndex) => _y[pointerIndex];
    }

    /// <summary>Follows two-pointer events and reports the change of the distance between the pointers.</summary>
    public class ScaleGestureDetector : Java.Lang.Object
    {
        public interface IOnScaleGestureListener
        {
            bool OnScale(ScaleGestureDetector detector);
            bool OnScaleBegin(ScaleGestureDetector detector);
            void OnScaleEnd(ScaleGestureDetector detector);
        }

        private readonly IOnScaleGestureListener _listener;
        private float _previousSpan;
        private bool _inProgress;

        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener) { _listener = listener; }

        public float ScaleFactor { get; private set; } = 1;
        public bool IsInProgress => _inProgress;

        public bool OnTouchEvent(MotionEvent e)
        {
            if (e.PointerCount < 2 || e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel || e.Action == MotionEventActions.PointerUp)
            {
                if (_inProgress)
                {
                    _listener.OnScaleEnd(this);
                    _inProgress = false;
                }
                return true;
            }
            // Only pointers 0 and 1 are used, while Android's span covers every pointer.
            float span = (float)Math.Sqrt(Math.Pow(e.GetX(1) - e.GetX(0), 2) + Math.Pow(e.GetY(1) - e.GetY(0), 2));
            if (!_inProgress)
            {
                _previousSpan = span;
                ScaleFactor = 1;
                _inProgress = _listener.OnScaleBegin(this);
                return true;
            }
            ScaleFactor = _previousSpan > 0 ? span / _previousSpan : 1;
            // A listener that answers true has taken this step, so the next factor is measured from here.
            if (_listener.OnScale(this))
                _previousSpan = span;
            return true;
        }
    }
}
