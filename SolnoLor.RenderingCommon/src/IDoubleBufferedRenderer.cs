namespace SolnoLor.RenderingCommon
{
    /// <summary>
    /// This interface extension is needed as collection iteration might result in an exception during handling of the collection by another thread
    /// therefore lists of render objects are swapped in double buffered renderers and iterated in a volley with finalizeDrawing
    /// </summary>
    public interface IDoubleBufferedRenderer
    {
        /// <summary>
        /// Swaps the list being filled with the list being drawn.
        /// </summary>
        void swapPrimitivesLists();
    }

}
