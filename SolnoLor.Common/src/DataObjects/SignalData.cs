/*
 * Holds one analysis frame of an audio signal: the sample buffer, transform amplitude and phase
 * fixed at construction, plus derived float arrays and two extra data slots that callers set
 * later. SignalPeak is a separate plain record of one peak's position, width, energy and height.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.DataObjects {
    public class SignalData { 
        /// <summary>
        /// Readonly fields set only in the constructor and returned by the three get-only
        /// properties below.
        /// </summary>
        private readonly EvenlySpacedDataObject audioSample;
        private readonly EvenlySpacedDataObject fftAmplitude;
        private readonly EvenlySpacedDataObject fftPhase;

        public SignalData(EvenlySpacedDataObject audioSample, EvenlySpacedDataObject fftAmplitude, EvenlySpacedDataObject fftPhase) {
            this.audioSample = audioSample;
            this.fftAmplitude = fftAmplitude;
            this.fftPhase = fftPhase;
        }

        /// <summary>
        /// Gets or sets the derivative buffer.
        /// </summary>
        /// <value>The derivative buffer.</value>
        public float[] DerivativeBuffer {
            // Stays null until a caller assigns it; nothing in this class fills this or the other
            // settable members.
            get; set;
        }

        /// <summary>
        /// Gets or sets the noise level.
        /// </summary>
        /// <value>The noise level.</value>
        public float[] NoiseLevel {
            get; set;
        }

        /// <summary>
        /// Gets or sets the noise-removed amplitude
        /// </summary>
        /// <value>The noise corrected amplitude.</value>
        public float[] NoiseCorrectedAmplitude {
            get; set;
        }


        /// <summary>
        /// Gets or sets the test data.
        /// </summary>
        /// <value>The test data.</value>
        public EvenlySpacedDataObject TestData1 {
            get; set;
        }

        public EvenlySpacedDataObject TestData2 {
            get; set;
        }

        public EvenlySpacedDataObject AudioSample {
            get {
                return audioSample;
            }
        }

        public EvenlySpacedDataObject Amplitude {
            get {
                return fftAmplitude;
            }
        }

        public EvenlySpacedDataObject Phase {
            get {
                return fftPhase;
            }
        }

    }

    /// <summary>
    /// Public fields only, all starting at 0.
    /// </summary>
    public class SignalPeak {
        public float Position;
        public float Width;
        public float Energy;
        public float Height;
    }
}
