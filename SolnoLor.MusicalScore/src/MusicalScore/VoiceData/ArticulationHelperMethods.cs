namespace MusicalScore.VoiceData
{
    /// <summary>
    /// Extension methods on Articulation.
    /// </summary>
    public static class ArticulationHelperMethods
    {
        /// <summary>
        /// for code-legibility
        /// </summary>
        public static bool isNull(this Articulation A)
        {
            // An articulation with BaseId none counts as absent. A null reference throws instead.
            return A.BaseId == ArticulationEnum.none;
        }
    }  // end class ArticulationHelperMethods
}  //! namespace MusicalScore.VoiceData
