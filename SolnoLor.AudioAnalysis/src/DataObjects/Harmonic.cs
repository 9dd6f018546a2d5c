namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class Harmonic
    {
        public Harmonic(SpectralPeak peak, int order=1, float weight=1.0f)
        {
            this.Peak = peak;
            this.Order = order;
            this.Weight = weight;
        }

        public SpectralPeak Peak { get;  set; }

        /// <summary>
        /// The order of the harmonic relative to the fundamental frequency of the main tone.
        /// </summary>
        public int Order { get;  set; }

        /// <summary>
        /// How strongly the harmonic contributes to the perception of the main tone.
        /// </summary>
        public float Weight { get; set; }

        /// <summary>
        /// Harmonics of high order count less strongly than those of low order.
        /// </summary>
        public static float calcOrderDependentWeight(Harmonic harmonic)
        {
            return calcOrderDependentWeight(harmonic.Order);
        }

        public static float calcOrderDependentWeight(int order)
        {
            // Example: order 1 gives 1.0, order 8 gives 0.5.
            return 7f / (order + 6f);
        }
    }
}
