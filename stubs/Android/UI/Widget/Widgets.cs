// Stand-in for Android.Widget's plain widgets (Mono.Android): text views, buttons, check boxes, toggle buttons,
// image views, progress and seek bars, number pickers, the layouts, and Toast (printed on standard output and
// kept on the host). Values are real state; events fire as on Android (a compound button toggles and then raises
// Click; a seek bar reports each progress change; a number picker reports changes a person makes).
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public enum ToastLength { Short = 0, Long = 1 }

    public interface ICheckable
    {
        bool Checked { get; set; }
        void Toggle();
    }

    public class TextView : View
    {
        private string _text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public virtual string Text
        {
            get => _text;
            set { _text = value ?? ""; Invalidate(); }
        }

        public ISpanned TextFormatted
        {
            // The getter builds a new SpannedString from the plain text, so any spans set earlier
            // are dropped in this stub, whereas Android returns the styled text that was set.
            get => new SpannedString(Text);
            set => Text = value?.ToString();
        }

        public string Hint { get; set; }
        public float TextSize { get; set; } = 14;
        public int MaxLines { get; private set; } = int.MaxValue;
        public TextUtils.TruncateAt Ellipsize { get; set; }
        internal Color TextColor { get; private set; } = Color.Black;
        internal Typeface Typeface { get; private set; }

        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
        public void SetTextColor(Color color) => TextColor = color;
        /// <summary>
        /// The style argument is ignored in this stub, while Android applies it and fakes bold or
        /// italic when the typeface lacks that style.
        /// </summary>
        public void SetTypeface(Typeface typeface, TypefaceStyle style) => Typeface = typeface;
        /// <summary>
        /// The body is empty, so no drawables appear beside the text in this stub, whereas Android
        /// places and draws them.
        /// </summary>
        public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom) { }

        /// <summary>Draws the text in lines that fit the width (from x), at most MaxLines.</summary>
        internal void DrawText(Canvas canvas, float x, Color color)
        {
            float px = TextSize * Context.Resources.DisplayMetrics.Density;
            var paint = new Paint { Color = color, TextSize = px, AntiAlias = true };
            if (Typeface != null) paint.SetTypeface(Typeface);
            string text = string.IsNullOrEmpty(Text) ? Hint ?? "" : Text;
            if (string.IsNullOrEmpty(Text)) paint.Color = Color.Gray;
            var lines = new List<string>();
            foreach (string line in text.Split('\n'))
            {
                string rest = line;
                while (paint.MeasureText(rest) > Width - x - Padding && rest.Length > 1)
                {
                    int cut = rest.Length - 1;
                    while (cut > 1 && paint.MeasureText(rest.Substring(0, cut)) > Width - x - Padding) cut--;
                    int space = rest.LastIndexOf(' ', cut);
                    if (space > 0) cut = space;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart();
                }
                lines.Add(rest);
            }
            float y = Math.Max(px, (Height - Math.Min(lines.Count, MaxLines) * px * 1.35f) / 2 + px);
            foreach (string line in lines.GetRange(0, Math.Min(lines.Count, MaxLines)))
            {
                canvas.DrawText(line, x, y, paint);
                y += px * 1.35f;
            }
        }

        protected override void OnDraw(Canvas canvas) => DrawText(canvas, Padding + 4 * Context.Resources.DisplayMetrics.Density, TextColor);
    }

    /// <summary>A text row with a check mark (the rows of single-choice dialog lists).</summary>
    public class CheckedTextView : TextView, ICheckable
    {
        public CheckedTextView(Context context) : base(context) { }
        public bool Checked { get; set; }
        public void Toggle() => Checked = !Checked;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Button(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        protected override void OnDraw(Canvas canvas)
        {
            float d = Context.Resources.DisplayMetrics.Density;
            if (Background == null)
                canvas.DrawRoundRect(new RectF(2 * d, 4 * d, Width - 2 * d, Height - 4 * d), 4 * d, 4 * d, new Paint { Color = Enabled ? Color.LightGray : new Color(235, 235, 235), AntiAlias = true });
            base.OnDraw(canvas);
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public EditText(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        internal IInputFilter[] Filters { get; private set; } = new IInputFilter[0];
        /// <summary>
        /// The filters are only stored in this stub, and setting Text does not pass through them,
        /// whereas Android's setText runs the text through the input filters.
        /// </summary>
        public void SetFilters(IInputFilter[] filters) => Filters = filters;
    }

    public class CompoundButton : Button, ICheckable
    {
        private bool _checked;

        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public CompoundButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public virtual bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                Invalidate();
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public void Toggle() => Checked = !Checked;

        protected override void OnDraw(Canvas canvas)
        {
            if (this is ToggleButton) { base.OnDraw(canvas); return; }
            float d = Context.Resources.DisplayMetrics.Density, top = (Height - 18 * d) / 2;
            var paint = new Paint { Color = Checked ? Color.DeepSkyBlue : Color.Gray, AntiAlias = true, StrokeWidth = 2 * d };
            paint.SetStyle(Checked ? Paint.Style.Fill : Paint.Style.Stroke);
            canvas.DrawRect(6 * d, top, 24 * d, top + 18 * d, paint);
            DrawText(canvas, 32 * d, TextColor);
        }

        /// <summary>A tap toggles the button and then raises Click, as Android's performClick does.</summary>
        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public CheckBox(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class ToggleButton : CompoundButton
    {
        public ToggleButton(Context context) : base(context) { }
        public ToggleButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ToggleButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public string TextOn { get; set; } = "ON";
        public string TextOff { get; set; } = "OFF";
        /// <summary>
        /// Text set on a toggle button is discarded in this stub, whereas on Android it shows until
        /// the next checked change replaces it with TextOn or TextOff.
        /// </summary>
        public override string Text { get => Checked ? TextOn : TextOff; set { } }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        internal Bitmap Bitmap { get; private set; }
        internal Drawable Drawable { get; private set; }

        public void SetImageBitmap(Bitmap bitmap) { Bitmap = bitmap; Drawable = null; Invalidate(); }
        public void SetImageDrawable(Drawable drawable) { Drawable = drawable; Bitmap = null; Invalidate(); }
        public void SetImageResource(int resId) => SetImageDrawable(Context.Resources.GetDrawable(resId));

        protected override void OnDraw(Canvas canvas)
        {
            if (Bitmap != null && !Bitmap.IsRecycled)
            {
                float scale = Math.Min((float)Width / Bitmap.Width, (float)Height / Bitmap.Height);
                int w = (int)(Bitmap.Width * scale), h = (int)(Bitmap.Height * scale);
                canvas.DrawBitmap(Bitmap, null, new Rect((Width - w) / 2, (Height - h) / 2, (Width + w) / 2, (Height + h) / 2), new Paint { FilterBitmap = true });
            }
            else if (Drawable != null)
            {
                Drawable.SetBounds(0, 0, Width, Height);
                Drawable.Draw(canvas);
            }
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class ProgressBar : View
    {
        private int _progress;

        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public int Max { get; set; } = 100;
        public Drawable ProgressDrawable { get; set; } = new ColorDrawable(Color.DeepSkyBlue);
        internal bool Horizontal { get; set; }

        protected override void OnDraw(Canvas canvas)
        {
            var fill = new Paint { Color = ((ProgressDrawable as ColorDrawable)?.ColorFilter ?? ProgressDrawable?.ColorFilter) ?? Color.DeepSkyBlue, AntiAlias = true };
            if (!Horizontal)
            {
                var ring = new Paint { Color = fill.Color, AntiAlias = true, StrokeWidth = Width / 10f };
                ring.SetStyle(Paint.Style.Stroke);
                canvas.DrawCircle(Width / 2f, Height / 2f, Math.Min(Width, Height) * 0.35f, ring);
                return;
            }
            float mid = Height / 2f, h = Math.Max(2, Height / 4f);
            canvas.DrawRect(0, mid - h, Width, mid + h, new Paint { Color = Color.LightGray });
            canvas.DrawRect(0, mid - h, Width * (float)Progress / Math.Max(1, Max), mid + h, fill);
        }

        public int Progress
        {
            get => _progress;
            set => SetProgress(value, false);
        }

        internal virtual void SetProgress(int progress, bool fromUser)
        {
            progress = Math.Max(0, Math.Min(Max, progress));
            if (progress == _progress) return;
            _progress = progress;
            Invalidate();
        }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public SeekBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        internal override void SetProgress(int progress, bool fromUser)
        {
            int before = Progress;
            base.SetProgress(progress, fromUser);
            if (Progress != before) ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, Progress, fromUser));
        }

        internal void SetProgressByUser(int progress) => SetProgress(progress, true);
    }

    public class NumberPicker : LinearLayout
    {
        // Android keeps the picker's text field in this private field; code reads it by reflection.
        private EditText mInputText;
        private int _min, _max, _value;
        private IFormatter _formatter;

        public NumberPicker(Context context) : base(context) { Init(); }
        public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs) { Init(); }
        public NumberPicker(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Init(); }

        private void Init()
        {
            mInputText = new EditText(Context);
            AddView(mInputText);
            Show();
        }

        public interface IFormatter
        {
            string Format(int value);
        }

        public class ValueChangeEventArgs : EventArgs
        {
            public ValueChangeEventArgs(NumberPicker picker, int oldVal, int newVal) { Picker = picker; OldVal = oldVal; NewVal = newVal; }
            public NumberPicker Picker { get; }
            public int OldVal { get; }
            public int NewVal { get; }
        }

        public event EventHandler<ValueChangeEventArgs> ValueChanged;

        public virtual int MinValue
        {
            get => _min;
            // A negative minimum is accepted in this stub, whereas Android's setMinValue throws
            // IllegalArgumentException for a value below zero.
            set { _min = value; Value = _value; }
        }

        public virtual int MaxValue
        {
            get => _max;
            // A negative maximum is accepted in this stub, whereas Android's setMaxValue throws
            // IllegalArgumentException for a value below zero.
            set { _max = value; Value = _value; }
        }

        /// <summary>The value, kept within the picker's own range as Android's setValue keeps it.</summary>
        public int Value
        {
            get => _value;
            set { _value = Math.Max(_min, Math.Min(_max, value)); Show(); }
        }

        public void SetFormatter(IFormatter formatter) { _formatter = formatter; Show(); }

        protected override void OnDraw(Canvas canvas)
        {
            var paint = new Paint { Color = Color.DeepSkyBlue, StrokeWidth = 2 };
            canvas.DrawLine(0, Height / 3f, Width, Height / 3f, paint);
            canvas.DrawLine(0, 2 * Height / 3f, Width, 2 * Height / 3f, paint);
        }

        private void Show() => mInputText.Text = _formatter != null ? _formatter.Format(_value) : _value.ToString();

        /// <summary>A person scrolls the picker to the value: the change is reported.</summary>
        internal void SetValueByUser(int value)
        {
            int old = _value;
            Value = value;
            if (old != _value) ValueChanged?.Invoke(this, new ValueChangeEventArgs(this, old, _value));
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text) { _text = text; }

        /// <summary>
        /// The duration is ignored in this stub, while on Android it sets how long the toast stays
        /// on screen.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId));

        public void Show()
        {
            Host.CheckUiThread();
            lock (Host.Toasts) Host.Toasts.Add(_text);
            Host.Print("[toast] " + _text);
        }

        /// <summary>
        /// The body is empty, so a toast that was shown stays recorded in this stub, whereas
        /// Android's cancel hides the toast or keeps it from showing.
        /// </summary>
        public void Cancel() { }
    }
}
