/*
 * Base for audio capture sources. Subclasses supply the sample rate, chunk size, name, start and
 * stop, and disposal, while DataReceived is an ordinary settable property holding whatever
 * consumer is attached.
 */
namespace SolnoLor.Common.Audio
{
    using Interfaces;
    using System;
    using Delegates;

    public abstract class AbstractAudioSource : IAudioSource, IDisposable
    {
        public AudioSourceDataDelegate DataReceived { get; set; }

        public abstract int SampleRateInHz
        {
            get;
        }
        public abstract int SampleChunkSize
        {
            get;
        }
        public abstract string Name { get; }

        public abstract void startCapturing();
        public abstract void stopCapturing();
        public abstract void Dispose();
    }
}
