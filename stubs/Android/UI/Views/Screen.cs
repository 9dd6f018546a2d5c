// Stand-in for Android's view layout pass and the screen (the window manager's composition): layout attributes
// are read from the layout XML, views are measured and placed in the window of the screen this host plays
// (DisplayMetrics), with linear, frame and list layouts as Android places them (a plainer approximation of text
// sizes), and the window with its dialogs on top is drawn into a bitmap and saved as PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.Res;
using Android.Graphics;
using Android.Widget;

namespace Android.Views
{
    internal static class ViewLayout
    {
        private static float Density => Resources.System.DisplayMetrics.Density;

        internal static int Dp(float dp) => (int)Math.Round(dp * Density);

        private static int Size(string value)
        {
            switch (value)
            {
                case null: return ViewGroup.LayoutParams.WrapContent;
                case "match_parent":
                case "fill_parent": return ViewGroup.LayoutParams.MatchParent;
                case "wrap_content": return ViewGroup.LayoutParams.WrapContent;
            }
            string number = new string(value.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
            float n = float.Parse(number, System.Globalization.CultureInfo.InvariantCulture);
            // Any unit but px is read as dp, so sp, pt, in and mm are all taken as dp. A reference
            // such as @dimen/ is not resolved as Android resolves it.
            return value.EndsWith("px") ? (int)n : Dp(n);
        }

        private static GravityFlags Gravity(string value)
        {
            GravityFlags g = GravityFlags.NoGravity;
            // Only top, bottom, left, right, start, end and the center values are read. Start and
            // end are taken as left and right whatever the text direction, and fill values and
            // clip flags are dropped, unlike Android.
            foreach (string part in (value ?? "").Split('|'))
            {
                switch (part.Trim())
                {
                    case "top": g |= GravityFlags.Top; break;
                    case "bottom": g |= GravityFlags.Bottom; break;
                    case "left": case "start": g |= GravityFlags.Left; break;
                    case "right": case "end": g |= GravityFlags.Right; break;
                    case "center": g |= GravityFlags.Center; break;
                    case "center_vertical": g |= GravityFlags.CenterVertical; break;
                    case "center_horizontal": g |= GravityFlags.CenterHorizontal; break;
                }
            }
            return g;
        }

        /// <summary>Sets what the layout XML says of the view (see the app's layout format in the README).</summary>
        internal static void Apply(View view, XmlAttributeSet a)
        {
            if (a["id"] != null) view.Id = ResourceTable.IdOfReference(a["id"]);
            view.LayoutParameters = new ViewGroup.LayoutParams(Size(a["layout_width"]), Size(a["layout_height"]));
            if (a["layout_weight"] != null) view.LayoutWeight = float.Parse(a["layout_weight"], System.Globalization.CultureInfo.InvariantCulture);
            view.LayoutGravity = Gravity(a["layout_gravity"]);
            // Only the one padding attribute is read, as equal padding on all four sides; Android
            // also reads paddingLeft, paddingTop and the other sides.
            if (a["padding"] != null) view.Padding = Size(a["padding"]);
            if (a["visibility"] != null) view.Visibility = a["visibility"] == "gone" ? ViewStates.Gone : a["visibility"] == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            if (a["enabled"] != null) view.Enabled = a["enabled"] != "false";
            if (a["clickable"] != null) view.Clickable = a["clickable"] != "false";
            string background = a["background"];
            // An eight-digit #AARRGGBB keeps its alpha and a six-digit #RRGGBB is made opaque. The
            // short #RGB and #ARGB forms, which Android expands, are read as plain hex numbers,
            // and a background such as @drawable/ is not set at all.
            if (background != null && background.StartsWith("#"))
                view.SetBackgroundColor(new Color(unchecked((int)(Convert.ToUInt32(background.Substring(1), 16) | (background.Length == 7 ? 0xff000000 : 0)))));
            else if (background != null && background.StartsWith("@color/"))
                view.SetBackgroundColor(new Color(ResourceTable.GetColor(ResourceTable.IdOfReference(background))));
            if (view is TextView text)
            {
                if (a["text"] != null) text.Text = ResourceTable.Text(a["text"]);
                if (a["hint"] != null) text.Hint = ResourceTable.Text(a["hint"]);
                if (a["textSize"] != null) text.TextSize = Size(a["textSize"]) / Density;
                // A combined textStyle such as bold|italic matches neither test and sets no
                // typeface, whereas Android applies both styles.
                if (a["textStyle"] == "bold") text.SetTypeface(Typeface.DefaultBold, TypefaceStyle.Bold);
                if (a["textStyle"] == "italic") text.SetTypeface(Typeface.Create(Typeface.Default, TypefaceStyle.Italic), TypefaceStyle.Italic);
            }
            if (view is CompoundButton button && a["checked"] != null) button.Checked = a["checked"] == "true";
            if (view is ToggleButton toggle)
            {
                toggle.TextOn = ResourceTable.Text(a["textOn"]) ?? toggle.TextOn;
                toggle.TextOff = ResourceTable.Text(a["textOff"]) ?? toggle.TextOff;
            }
            if (view is ImageView image && a["src"] != null) image.SetImageResource(ResourceTable.IdOfReference(a["src"]));
            if (view is ProgressBar bar)
            {
                if (a["max"] != null) bar.Max = int.Parse(a["max"]);
                if (a["progress"] != null) bar.Progress = int.Parse(a["progress"]);
                bar.Horizontal = (a["style"] ?? "").Contains("Horizontal") || view is SeekBar;
            }
            if (view is LinearLayout linear) linear.Orientation = a["orientation"] == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
            if (view is AbsListView list && a["choiceMode"] != null)
                list.ChoiceMode = a["choiceMode"] == "multipleChoiceModal" ? ChoiceMode.MultipleModal : a["choiceMode"] == "multipleChoice" ? ChoiceMode.Multiple : a["choiceMode"] == "singleChoice" ? ChoiceMode.Single : ChoiceMode.None;
            if (view is GridView grid && a["numColumns"] != null)
                grid.NumColumns = int.TryParse(a["numColumns"], out int columns) ? columns : GridView.AutoFit;
        }

        // ------------------------------------------------------------------------------------ measure

        private static int TextPx(TextView t) => Dp(t.TextSize);

        private static (int W, int H) Intrinsic(View view, int availW)
        {
            switch (view)
            {
                case SurfaceView _: return (0, 0);
                case NumberPicker _: return (Dp(80), Dp(140));
                case Google.Android.Material.FloatingActionButton.FloatingActionButton _: return (Dp(56), Dp(56));
                case ImageView image:
                    if (image.Bitmap != null) return (Math.Min(image.Bitmap.Width, availW), Math.Min(image.Bitmap.Width, availW) * image.Bitmap.Height / Math.Max(1, image.Bitmap.Width));
                    return (Dp(48), Dp(48));
                case SeekBar _: return (availW, Dp(32));
                case ProgressBar p: return p.Horizontal ? (availW, Dp(8)) : (Dp(48), Dp(48));
                case TextView t:
                    int px = TextPx(t), pad = t.Padding + (t is Button ? Dp(12) : Dp(4)), box = t is CompoundButton && !(t is ToggleButton) ? Dp(36) : 0;
                    string[] lines = (string.IsNullOrEmpty(t.Text) ? t.Hint ?? "" : t.Text).Split('\n');
                    var paint = new Paint { TextSize = px };
                    float room = Math.Max(1, availW - 2 * pad - box);
                    int count = Math.Min(t.MaxLines, lines.Sum(l => Math.Max(1, (int)Math.Ceiling(paint.MeasureText(l) / room))));
                    int w = (int)lines.Max(l => paint.MeasureText(l)) + 2 * pad + box + 1;
                    int h = (int)(count * px * 1.35) + 2 * pad;
                    if (t is Button) { w = Math.Max(w, Dp(64)); h = Math.Max(h, Dp(48)); }
                    return (Math.Min(w, availW), h);
                default: return (0, 0);
            }
        }

        internal static (int W, int H) Measure(View view, int availW, int availH)
        {
            var lp = view.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            int w = lp.Width == ViewGroup.LayoutParams.MatchParent ? availW : lp.Width >= 0 ? lp.Width : -1;
            // rows of a list are as high as their content, whatever their layout says (as Android measures them)
            int h = lp.Height == ViewGroup.LayoutParams.MatchParent && !(view.Parent is AbsListView) ? availH : lp.Height >= 0 ? lp.Height : -1;
            if (w < 0 || h < 0)
            {
                var content = view is ViewGroup group && !(view is NumberPicker) ? Arrange(group, w < 0 ? availW : w, h < 0 ? availH : h, false) : Intrinsic(view, w < 0 ? availW : w);
                if (w < 0) w = Math.Min(content.W + 2 * (view is ViewGroup ? view.Padding : 0), availW);
                if (h < 0) h = Math.Min(content.H + 2 * (view is ViewGroup ? view.Padding : 0), availH);
            }
            return (Math.Max(0, w), Math.Max(0, h));
        }

        /// <summary>Measures (and, when place is set, places) the children; gives the size they take.</summary>
        private static (int W, int H) Arrange(ViewGroup group, int width, int height, bool place)
        {
            int pad = group.Padding;
            width -= 2 * pad;
            height -= 2 * pad;
            var children = group.Children().Where(c => c.Visibility != ViewStates.Gone).ToList();
            // An auto_fit grid always gets three columns here; Android fits as many columns of
            // columnWidth as the width allows.
            int columns = (group as GridView)?.NumColumns == GridView.AutoFit ? 3 : (group as GridView)?.NumColumns ?? 1;
            if (columns > 1)
            {
                int cell = width / columns, y = 0, rowH = 0;
                for (int i = 0; i < children.Count; i++)
                {
                    var size = Measure(children[i], cell, height);
                    if (place) children[i].Layout(pad + (i % columns) * cell, pad + y, pad + (i % columns) * cell + cell, pad + y + size.H);
                    rowH = Math.Max(rowH, size.H);
                    if (i % columns == columns - 1 || i == children.Count - 1) { y += rowH; rowH = 0; }
                }
                return (width, y);
            }
            // A RelativeLayout is stacked top to bottom like a vertical LinearLayout, without the
            // placement rules Android applies to its children.
            bool vertical = group is AbsListView || group is RelativeLayout || (group is LinearLayout l && l.Orientation == Orientation.Vertical && !(group is NumberPicker));
            bool horizontal = group is LinearLayout h && h.Orientation == Orientation.Horizontal && !(group is NumberPicker);
            if (vertical || horizontal)
            {
                int main = vertical ? height : width;
                var sizes = new Dictionary<View, (int W, int H)>();
                int used = 0;
                foreach (View c in children.Where(c => c.LayoutWeight <= 0))
                {
                    sizes[c] = vertical ? Measure(c, width, Math.Max(0, main - used)) : Measure(c, Math.Max(0, main - used), height);
                    used += vertical ? sizes[c].H : sizes[c].W;
                }
                float weights = children.Sum(c => Math.Max(0, c.LayoutWeight));
                int left = Math.Max(0, main - used);
                foreach (View c in children.Where(c => c.LayoutWeight > 0))
                {
                    int share = (int)(left * c.LayoutWeight / weights);
                    var m = vertical ? Measure(c, width, share) : Measure(c, share, height);
                    sizes[c] = vertical ? (m.W, share) : (share, m.H);
                }
                int pos = 0, cross = 0;
                foreach (View c in children)
                {
                    var s = sizes[c];
                    if (place)
                    {
                        if (vertical) c.Layout(pad + Offset(c.LayoutGravity, width - s.W, true), pad + pos, pad + Offset(c.LayoutGravity, width - s.W, true) + s.W, pad + pos + s.H);
                        else c.Layout(pad + pos, pad + Offset(c.LayoutGravity, height - s.H, false), pad + pos + s.W, pad + Offset(c.LayoutGravity, height - s.H, false) + s.H);
                    }
                    pos += vertical ? s.H : s.W;
                    cross = Math.Max(cross, vertical ? s.W : s.H);
                }
                return vertical ? (cross, pos) : (pos, cross);
            }
            // frame: children over one another, placed by their gravity
            int maxW = 0, maxH = 0;
            foreach (View c in children)
            {
                var s = Measure(c, width, height);
                if (place)
                {
                    int x = Offset(c.LayoutGravity, width - s.W, true), y = Offset(c.LayoutGravity, height - s.H, false);
                    if (group is NumberPicker) { x = (width - s.W) / 2; y = (height - s.H) / 2; }
                    c.Layout(pad + x, pad + y, pad + x + s.W, pad + y + s.H);
                }
                maxW = Math.Max(maxW, s.W);
                maxH = Math.Max(maxH, s.H);
            }
            return (maxW, maxH);
        }

        private static int Offset(GravityFlags g, int free, bool horizontal)
        {
            if (horizontal)
            {
                if ((g & GravityFlags.Right) == GravityFlags.Right && (g & GravityFlags.Left) != GravityFlags.Left) return free;
                if ((g & GravityFlags.CenterHorizontal) != 0 && (g & GravityFlags.Left) != GravityFlags.Left) return free / 2;
                return 0;
            }
            if ((g & GravityFlags.Bottom) == GravityFlags.Bottom && (g & GravityFlags.Top) != GravityFlags.Top) return free;
            if ((g & GravityFlags.CenterVertical) != 0 && (g & GravityFlags.Top) != GravityFlags.Top) return free / 2;
            return 0;
        }

        /// <summary>Gives the view the place (x, y, width, height) in its parent and lays out its children.</summary>
        internal static void Place(View view, int x, int y, int width, int height)
        {
            view.Layout(x, y, x + width, y + height);
            Children(view);
        }

        private static void Children(View view)
        {
            if (!(view is ViewGroup group)) return;
            Arrange(group, view.Width, view.Height, true);
            foreach (View child in group.Children().Where(c => c.Visibility != ViewStates.Gone)) Children(child);
        }
    }

    /// <summary>The screen: lays out the current window and its dialogs and draws them.</summary>
    internal static class Screen
    {
        private static int Width => Resources.System.DisplayMetrics.WidthPixels;
        private static int Height => Resources.System.DisplayMetrics.HeightPixels;

        /// <summary>One frame's layout pass (views that change size hear of it through OnSizeChanged).</summary>
        internal static void Layout(Activity activity, IList<Dialog> dialogs)
        {
            if (activity != null) ViewLayout.Place(activity.Window.DecorView, 0, 0, Width, Height);
            foreach (Dialog dialog in dialogs)
            {
                View content = dialog.Window.DecorView;
                int w = Width * 9 / 10;
                var size = ViewLayout.Measure(content, w, Height * 9 / 10);
                ViewLayout.Place(content, (Width - w) / 2, (Height - size.H) / 2, w, size.H);
            }
        }

        internal static void Save(Activity activity, IList<Dialog> dialogs, string pngPath)
        {
            Layout(activity, dialogs);
            Bitmap bitmap = Bitmap.CreateBitmap(Width, Height, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            canvas.DrawColor(Color.White);
            if (activity != null) activity.Window.DecorView.Draw(canvas);
            foreach (Dialog dialog in dialogs)
            {
                canvas.DrawRect(0, 0, Width, Height, new Paint { Color = Color.Argb(128, 0, 0, 0) });
                View content = dialog.Window.DecorView;
                canvas.Save();
                canvas.Translate(content.Left, content.Top);
                canvas.DrawRect(0, 0, content.Width, content.Height, new Paint { Color = Color.White });
                content.Draw(canvas);
                canvas.Restore();
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pngPath)));
            using (var stream = File.Create(pngPath))
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
        }
    }
}
