/*
 * Holds a text string with its position, font, style, alignment, height and color for
 * renderer.drawText. The only constructor assigns every property, so the field initializers below
 * are always overwritten. Drawing is skipped for a non-positive font height, and renderer
 * exceptions are logged and not rethrown.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {

    public class Text2D : Abstract2DPrimitive
    {

        private float x, y;
        private string text;
        private Fonts font = Fonts.DEFAULT;
        private FontStyles fontStyle = FontStyles.PLAIN;
        private TextAlignment textAlignment = TextAlignment.CENTER_BOTTOM;
        private float fontHeight = 2f;

        
        public Text2D( 
			string text,
			float xPosition, 
			float yPosition, 
			float fontHeight, 
			TextAlignment alignment, 
			PSColor color,
			Fonts font, 
			FontStyles fontStyle)
        {
            X = xPosition;
            Y = yPosition;
            Text = text;
            Color = color;
            Font = font;
            FontStyle = fontStyle;
            TextAlignment = alignment;
            FontHeight = fontHeight;
        }

        public override void draw(AbstractBasic2DPrimitivesRenderer renderer)
        {
            try
            {
                // A height of 0 or below draws nothing and never calls the renderer, even when set
                // after construction.
                if (FontHeight <= 0f)
                {
                    return;
                }
                renderer.drawText(this);
            }
            catch (Exception exc)
            {
                var me = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.ERROR, $"{me.DeclaringType.Name}: {me.Name}", exc);
            }
        }


        /// <summary>
        /// These properties pass values straight through with no checks.
        /// </summary>
        public float X {
            get { return x; }
            set { x = value; }
        }

        public float Y
        {
            get { return y; }
            set { y = value; }
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public Fonts Font
		{
            get { return font; }
            set { font = value; }
        }

        public FontStyles FontStyle
		{
            get { return fontStyle; }
            set { fontStyle = value; }
        }

        public float FontHeight
		{
            get { return fontHeight; }
            set { fontHeight = value; }
        }

        public TextAlignment TextAlignment
		{
            get { return textAlignment; }
            set { textAlignment = value; }
        }

    }   
}
