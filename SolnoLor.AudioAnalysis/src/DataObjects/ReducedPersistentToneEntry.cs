/*
 * Copies one persistent tone entry into a standalone record. The constructor builds a new Tone
 * from copies of the entry's harmonics and recomputes its characteristics. It copies the four
 * short-time averages and keeps a link to the owning PersistentTone.
 */
namespace SolnoLor.AudioAnalysis.DataObjects
{
    public class ReducedPersistentToneEntry
    {
        public ReducedPersistentToneEntry(PersistentToneEntry pte, PersistentTone parent)
        {
            Parent = parent;
            Tone = new Tone();
            // pte.Tone needs at least one harmonic, because the quality step below reads the last
            // harmonic in the list.
            foreach (Harmonic h in pte.Tone.Harmonics)
            {
                // Each copy reuses the original SpectralPeak, so addHarmonic also registers the
                // new tone in that peak's tone list, alongside the source tone.
                Tone.addHarmonic(new Harmonic(h.Peak, h.Order, h.Weight));
            }
            // Recomputes frequency, width, height, intensity and quality from the copied
            // harmonics; calculateHarmonicWeights overwrites the weights that were passed in.
            Tone.calculateAllCharacteristicsFromHarmonics();
            ShortTimeAverageFrequency = pte.ShortTimeAverageFrequency;
            ShortTimeAverageHarmonicMatchQuality = pte.ShortTimeAverageHarmonicMatchQuality;
            ShortTimeAverageCombQuality = pte.ShortTimeAverageCombQuality;
            ShortTimeAverageQuality = pte.ShortTimeAverageQuality;
        }

        public Tone Tone { get; private set; }
        public PersistentTone Parent { get; private set; }
        public float ShortTimeAverageFrequency { get; private set; }
        public float ShortTimeAverageHarmonicMatchQuality { get; private set; }
        public float ShortTimeAverageCombQuality { get; private set; }
        public float ShortTimeAverageQuality { get; private set; }
    }
}
