/*
 * Linear gradient data: colors, start and end points, and positions along it.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {
    
    /// <summary>
    /// Copies of this struct share the same Colors and GradientPoints lists.
    /// </summary>
    public struct PSLinearGradient {
        public List<PSColor> Colors;
        public PointF_2D Start;
        public PointF_2D End;
        public List<float> GradientPoints; 
    }
}
