/*
 * Holds a note as a frequency plus a start time and a duration in milliseconds, all set once by
 * the constructor and exposed read-only.
 */
namespace SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;

public class BasicNote
{
    private float frequency;

    private float startMs;

    private float durationMs;

    public float Frequency => frequency;

    public float StartMs => startMs;

    public float DurationMs => durationMs;

    public BasicNote(float frequency, float startMs, float durationMs)
    {
        this.frequency = frequency;
        this.startMs = startMs;
        this.durationMs = durationMs;
    }
}
