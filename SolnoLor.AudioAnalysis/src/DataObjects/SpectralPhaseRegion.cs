namespace SolnoLor.AudioAnalysis.DataObjects
{
    /// <summary>
    /// All indices start at -1, meaning not yet set; AverageDelta stays at 0 by default.
    /// </summary>
    public class SpectralPhaseRegion
    {
        public SpectralPhaseRegion()
        {
            LowIndex = -1;
            HighIndex = -1;
            PhaseJumpPosition = -1;
            PhaseJumpWidth = -1;
            InconsistencyCount = 0;
        }

        /// <summary>
        /// gets/sets low index
        /// </summary>
        public int LowIndex { get; set; }

        /// <summary>
        /// gets/sets high index
        /// </summary>
        public int HighIndex { get; set; }

        /// <summary>
        /// gets/sets phase jump position
        /// </summary>
        public int PhaseJumpPosition { get; set; }

        /// <summary>
        /// gets/sets phase jump width
        /// </summary>
        public int PhaseJumpWidth { get; set; }

        /// <summary>
        /// gets/sets average delta
        /// </summary>
        public float AverageDelta { get; set; }

        /// <summary>
        /// gets/sets inconsistency count
        /// </summary>
        public int InconsistencyCount { get; set; }
    }
}
