/*
 * A callback that receives one block of 16-bit audio samples from a source.
 */
namespace SolnoLor.Common.Delegates
{
    public delegate void AudioSourceDataDelegate(short[] audioData);
}
