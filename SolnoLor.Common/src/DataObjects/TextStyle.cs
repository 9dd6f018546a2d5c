/*
 * Pairs a font name, a colour and a font style for drawing text; the constructor sets all three
 * public fields.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.DataObjects {
    public class TextStyle {

        public TextStyle(string fontName, PSColor color, FontStyles style) {
            FontName = fontName;
            Color = color;
            Style = style;
        }
        public string FontName;
        public PSColor Color;
        public FontStyles Style;
    }
}
