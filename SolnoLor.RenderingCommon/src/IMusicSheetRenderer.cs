namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// A renderer that draws a music sheet onto a canvas through its master layer.
    /// </summary>
    public interface IMusicSheetRenderer : ICanvasRenderer, IMasterLayerSupportedRenderer
    {
    }
}
