namespace GalmeTix.Interfaces
{
    /// <summary>
    /// Coordinates are in sheet units, not relative positions.
    /// </summary>
    public interface IZoomViewInteractionListener
    {
        /// <summary>
        /// occurs when the music sheet was clicked once
        /// </summary>
        void mouseClicked(float xInUnits, float yInUnits);

        /// <summary>
        /// occurs when the music sheet was clicked twice
        /// </summary>
        void mouseDoubleClicked(float xInUnits, float yInUnits);

        /// <summary>
        /// These press, release and move handlers take sheet units, like the click handlers above.
        /// </summary>
        void mouseDown(float xInUnits, float yInUnits);
        void mouseUp(float xInUnits, float yInUnits);
        void mouseMove(float xInUnits, float yInUnits);
        /// <summary>
        /// Scale factor for zooming.
        /// </summary>
        void zoom(float scale);
    }
}
