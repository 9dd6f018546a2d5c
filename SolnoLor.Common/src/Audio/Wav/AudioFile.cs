/*
 * Holds one recording: its title, interleaved 16-bit samples, sampling rate, channel count and
 * bits per sample, with the length in seconds worked out once in the constructor. All values are
 * read-only after construction, and GetMonoSamples builds a single-channel copy on demand.
 */
namespace SolnoLor.Common.Audio.Wav
{
    /// <summary>
    /// This object is used to store wave files in WAV format.
    /// </summary>
    public class AudioFile
    {
        private string _title;
        private float _seconds;
        /// <summary>
        /// Held by reference: the array passed in is the one Samples returns, so changes made
        /// through either are visible to both.
        /// </summary>
        private short[] _samples;
        private float _samplingRateinHz;
        private byte _channels;
        private float _bitsPerSample;

        public AudioFile(string title, short[] samples, float samplingRateinHz, byte numberOfChannels, short bitsPerSample, int dataSizeBytes)
        {
            this._title = title;
            // The sample count includes every channel, so 88200 samples at 44100 Hz over 2
            // channels give 1 second.
            this._seconds = samples.Length / samplingRateinHz / numberOfChannels;
            this._samples = samples;
            this._samplingRateinHz = samplingRateinHz;
            this._channels = numberOfChannels;
            this._bitsPerSample = bitsPerSample;
        }

        public string Title
        {
            get
            {
                return this._title;
            }
        }

        public float LengthInSeconds
        {
            get
            {
                return this._seconds;
            }
        }

        public short[] Samples
        {
            get
            {
                return this._samples;
            }
        }

        public float SamplingRateInHz
        {
            get
            {
                return this._samplingRateinHz;
            }
        }

        public byte NumberOfChannels
        {
            get
            {
                return this._channels;
            }
        }

        public float BitsPerSample
        {
            get
            {
                return this._bitsPerSample;
            }
        }

        /// <summary>
        /// Averages each frame of NumberOfChannels consecutive samples into one value and builds a
        /// new array on every read. Example: the stereo pair 100 and -51 sums to 49, which
        /// truncates to 24. The sum is kept in an int, so adding channels cannot overflow a short,
        /// and trailing samples that do not fill a whole frame are dropped.
        /// </summary>
        public short[] GetMonoSamples
        {
            get
            {
                var retSamples = new short[this._samples.Length / this._channels];

                for (var i = 0; i < retSamples.Length; i++)
                {
                    var curSample = 0;

                    for (var j = 0; j < this.NumberOfChannels; j++)
                    {
                        curSample += this._samples[(i * this.NumberOfChannels) + j];
                    }

                    retSamples[i] = (short)(curSample / this.NumberOfChannels);
                }

                return retSamples;
            }
        }
    }
}
