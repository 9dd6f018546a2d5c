/*
 * Measures how wide a text is relative to its height, for callers laying out text before any
 * canvas exists. The SolnoLor typeface is loaded from an asset once in the constructor, while
 * other fonts use the system serif face. Each measurement builds its own paint at size 200, so
 * calls share no mutable paint state. getFontRepresentation returns one fixed name, and
 * checkFontAvailability is not supported.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using SolnoLor.Common.Enums;
using SolnoLor.RenderingCommon;
using System;
using System.Collections.Generic;

namespace AndroidCommons.Rendering {
    public class AndroidTextMeasuringHelper : IFontManager {
        protected AssetManager _assets;
        private readonly Typeface _psFont;

        public AndroidTextMeasuringHelper(AssetManager assets) {
            _assets = assets;
            // The asset is loaded once per instance and reused by every measurement.
            _psFont = Typeface.CreateFromAsset(_assets, "SolnoLorSymbols.ttf");
        }

        public void Dispose() {
        }

        public float computeTextWidthToHeightRatio(string text, Fonts font, FontStyles style) {
            Rect bounds = new Rect();
            // A new paint per call leaves nothing shared between measurements.
            TextPaint paint = new TextPaint { Color = Color.Black, AntiAlias = true, Dither = true };
            paint.TextSize = 200;
            switch(font) {
                case Fonts.SolnoLor:
                    paint.SetTypeface(_psFont);
                    break;
                case Fonts.TimesNewRoman:
                    paint.SetTypeface(Typeface.Serif);
                    break;
                default:
                    paint.SetTypeface(Typeface.Serif);
                    break;
            }
            paint.GetTextBounds(text, 0, text.Length, bounds);
            // Width over height of the glyph bounds: 300 by 150 gives 2. Empty text gives 0 over
            // 0, which is NaN for floats.
            return (bounds.Right * 1.0f - bounds.Left * 1.0f) / (bounds.Bottom * 1.0f - bounds.Top * 1.0f);
        }

        public string getFontRepresentation(SolnoLor.Common.Enums.Fonts psFont) {
            // Returns the same name for every font.
            return "SolnoLor";
        }

        public List<Fonts> checkFontAvailability() {
            throw new System.NotSupportedException();
        }
    }
}
