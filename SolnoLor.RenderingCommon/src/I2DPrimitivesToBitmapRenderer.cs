namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// Renders added objects into an off-screen bitmap.
    /// </summary>
    public interface I2DPrimitivesToBitmapRenderer
    {
        /// <summary>
        /// Add render-object to the current list of render objects
        /// </summary>
        /// <param name="renderObject"></param>
        void add(IRenderable renderObject, int layer=0);

        /// <summary> Render all the currently added render-objects onto an specific internal bitmap and return it</summary>
        /// <returns></returns>
        object draw();


        /// <summary>
        /// Releases the bitmap returned by draw.
        /// </summary>
        void disposeBitmap();

    }
}
