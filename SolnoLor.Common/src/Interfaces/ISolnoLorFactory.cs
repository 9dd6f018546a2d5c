/*
 * Disposable factory for audio parts: a Fourier transform of a given sample size, a named audio
 * input with chunk size and sampling rate, a recorder with sample rate, bit depth and channel
 * count, and the list of input names.
 */
using System.Collections.Generic;


namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorFactory : System.IDisposable
    {
        IFourierTransform constructFourierTransform(int sampleSize);

        IAudioSource createAudioInput(string name, uint chunkSize, uint samplingFrequency);

        IAudioRecorder createAudioOutput(int samplesPerSecond, short bitsPerSample, short channels);

        List<string> getAvailableAudioInputs();
    }
}
