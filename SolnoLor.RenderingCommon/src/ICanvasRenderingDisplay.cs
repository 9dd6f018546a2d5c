namespace SolnoLor.RenderingCommon {
    /// <summary>
    /// defines a special interface for mobile and other plattforms that combines an IRenderingDiplay with an ICanvasRenderer
    /// </summary>
    /// <note>According to the GoF pattern this interface defines an extention to every class it is supported on.</note>
    public interface ICanvasRenderingDisplay : IRenderingDisplay
    {
        /// <summary>
        /// Renderer used by this display.
        /// </summary>
        ICanvasRenderer Renderer { get; }

		}
}
