namespace GalmeTix.Video
{
    /// <summary>
    /// Defines the different playback states of the video player.
    /// </summary>
    public enum VideoStatus
    {
        /// <summary>
        /// NotReady is 0, so it is the default value.
        /// </summary>
        NotReady = 0,
        Playing,
        Paused,
        Stopped
    }
}
