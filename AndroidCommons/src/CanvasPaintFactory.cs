/*
 * Builds the Android paints used for drawing, one per render style, each colored from ColorMapper;
 * a few styles get a repeating gradient on top of the solid fill.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using SolnoLor.MusicalScore.Graphical.Rendering;

namespace AndroidCommons
{
    public class CanvasPaintFactory
    {

        /// <summary>
        /// Enum.GetValues orders styles by their underlying number, so each paint sits at that
        /// style's position in this order.
        /// </summary>
        public static List<Paint> createPaints()
        {
            List<Paint> paints = new List<Paint>(); 
            foreach (RenderStyle renderStyle in Enum.GetValues(typeof(RenderStyle)))
            {
                paints.Add(createPaint(renderStyle));
            }
            return paints; 
        }

        private static Paint createPaint(RenderStyle style)
        {
            Paint p = new Paint();
            p.SetStyle(Paint.Style.Fill);
            p.AntiAlias = true;
            p.FilterBitmap = true;
            p.Dither = true;

            // Every RenderStyle needs an entry in ColorsDict, or building the list fails.
            var mColor = ColorMapper.ColorsDict[style];
            Color mAndroidColor = new Color(mColor.red, mColor.green ,mColor.blue, mColor.alpha);

            p.Color = mAndroidColor;
            if(style == RenderStyle.Bumper || style == RenderStyle.SelectionBumper ||
                style == RenderStyle.SelectionSupportingStaff || style == RenderStyle.Mirrored)
            {
                // The color fades in over the first 30 percent and out over the last 30 percent of
                // each 10-pixel diagonal run, and the pattern repeats across the shape.
                int[] mirroredColors = { (int)Color.Transparent, (int)mAndroidColor, (int)mAndroidColor, (int)Color.Transparent };
                float[] mirroredPositions = { 0.0f, 0.3f, 0.7f, 1.0f };
                LinearGradient mirroredGradient = new LinearGradient(0, 0, 10, 10,
                    mirroredColors, mirroredPositions, Shader.TileMode.Repeat);
                p.SetShader(mirroredGradient); 
            }
            return p;
        }
    }
}
