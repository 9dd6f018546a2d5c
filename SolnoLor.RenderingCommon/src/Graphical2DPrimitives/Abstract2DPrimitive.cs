/*
 * Base for drawable primitives, holding the style id, optional color, gradients, stroke width and
 * an untyped render parameter.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
namespace SolnoLor.RenderingCommon.Graphical2DPrimitives {
    public abstract class Abstract2DPrimitive: IRenderable
    {
		public int StyleId;
	
	    public object RenderParameters;
		public PSColor? Color = null;
		public List<PSLinearGradient> Gradients = new List<PSLinearGradient>();
	    public float? StrokeWidth = null;

	    protected Abstract2DPrimitive() {
	    }


	    /// <summary>
	    /// Each shown subclass forwards to its matching renderer method.
	    /// </summary>
	    public  abstract void draw(AbstractBasic2DPrimitivesRenderer renderer);


    
    }

	


}
