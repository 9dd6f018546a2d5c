// Stand-in for Android.Text (Mono.Android): TextPaint (a Paint for text), Html.FromHtml (markup to styled text,
// kept here as the plain text), TextUtils.TruncateAt and HtmlEncode, and the input filter interfaces.
using System.Net;
using System.Text.RegularExpressions;

namespace Android.Text
{
    public class TextPaint : Android.Graphics.Paint
    {
    }

    public interface ISpanned : Java.Lang.ICharSequence
    {
    }

    public interface IInputFilter
    {
        Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
    }

    public class SpannedString : Java.Lang.Object, ISpanned
    {
        private readonly string _text;
        public SpannedString(string text) { _text = text; }
        public int Length() => _text.Length;
        public override string ToString() => _text;
    }

    public static class Html
    {
        /// <summary>The text of the markup: line breaks for br and p, tags dropped, entities decoded.</summary>
        public static ISpanned FromHtml(string source)
        {
            string text = Regex.Replace(source ?? "", "<br\\s*/?>|</p>", "\n", RegexOptions.IgnoreCase);
            return new SpannedString(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")));
        }
    }

    public static class TextUtils
    {
        public enum TruncateAt { Start, Middle, End, Marquee }

        public static string HtmlEncode(string s) => WebUtility.HtmlEncode(s);
    }
}
