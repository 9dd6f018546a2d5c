/*
 * Holds a piece of text with its drawing attributes; the one-argument constructor chains to the
 * full one with center-bottom alignment and the default font, and both start regular and black.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;

namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// A text with its font, style, height and alignment.
    /// </summary>
    public class Label
    {
        public Label(string text) : this(text, TextAlignment.CENTER_BOTTOM, Fonts.DEFAULT)
        {
        }

        public Label(string text, TextAlignment alignment, Fonts font)
        {
            Text = text;
            TextAlignment = alignment;
            Font = font;
            // Neither constructor sets FontHeight, so it stays 0 until a caller assigns it.
            FontStyle = FontStyles.Regular;
            Color = PSColor.Black;
        }

        public string Text { get; set; }
        public Fonts Font { get; set; }
        public FontStyles FontStyle { get; set; }
        public float FontHeight { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public PSColor Color { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
