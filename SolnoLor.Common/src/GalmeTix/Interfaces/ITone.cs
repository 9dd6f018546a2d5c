/*
 * Read-only view of a tone: intensity, frequency, signal-to-noise ratio and quality.
 */
namespace GalmeTix.Interfaces
{
    public interface ITone
    {
        float Intensity { get; }

        float Frequency { get; }

        float SignalToNoiseRatio { get; }

        float Quality { get; }
    }
}
