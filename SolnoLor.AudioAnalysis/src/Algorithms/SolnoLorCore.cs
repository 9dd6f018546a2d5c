/*
 * Drives the front end of the audio analysis by turning raw 16-bit sample chunks into windowed
 * spectra. It also owns the objects later stages use: history maker, tone finder, phase region
 * finder, score follower and IPM calculator. Construction only stores the factory, parameters and
 * peak finder; initialize() reads the sizes from the parameters and builds the transforms,
 * windowing buffer, history maker, tone finder and phase region finder. calculateFFT returns nulls
 * until initialize has run. createScoreFollower hands the current history maker to the follower,
 * so it must follow initialize, and a later initialize or Dispose disposes that follower again.
 */
using SolnoLor.AudioAnalysis.Algorithms.PeakFinding;
using SolnoLor.AudioAnalysis.Algorithms.PhaseRegionFinding;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing;
using SolnoLor.AudioAnalysis.Algorithms.ToneFinding;
using SolnoLor.AudioAnalysis.DataObjects;
using System;
using System.Collections.Generic;
using SolnoLor.MusicalScore;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.DataObjects;
using SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Algorithms;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.MusicParts;

namespace SolnoLor.AudioAnalysis.Algorithms
{
    public class SolnoLorCore : IDisposable {

        public bool Initialized { get; private set; }

        private ISolnoLorFactory factory;
        /// <summary>
        /// The parameter-object given in construction. May not be null.
        /// </summary>
        private readonly Parameters parameters;
        /// <summary>
        /// The input for the tone-finding-mechanism. Can be shared, there will be written no contents to the instance, and it should never
        /// be disposed by this class.
        /// </summary>
        private AbstractSpectralPeakFinder peakFinder = null;

        /// <summary>
        /// The actual tone-finding mechanism, can be swapped afterwarts.
        /// </summary>
        private ToneFinder toneFinder = null;

        /// <summary>
        /// Created together with the core and never replaced here, so its state carries over
        /// repeated initialize calls.
        /// </summary>
        private MusicActivityDetector musicActivityDetector = new MusicActivityDetector();

        /// <summary>
        /// HistoryMaker instance, can be shared.
        /// </summary>
        private HistoryMaker historyMaker;

        /// <summary>
        /// Score-Follower mechanism. Must not be shared.
        /// </summary>
        private MultiHypothesesPhaseRegionFinder phaseRegionFinder;

        /// <summary>
        /// The fourier transformation.
        /// </summary>
        private IFourierTransform fourierTransform;
        /// <summary>
        /// Sized by ChunkSize, whereas fourierTransform is sized by SampleWindowSize; calculateFFT
        /// does not use it.
        /// </summary>
        private IFourierTransform fourierTransform2;           // fourier transform for reconstructing sinusoidal peaks (PEARSONS)

        private FourierTransform intensityLookupFourierTransform;

        /// <summary>
        /// Rebuilt in initialize with SampleWindowSize; calculateFFT feeds it each chunk and gets
        /// back the samples to analyse plus their chunk start and end.
        /// </summary>
        private WindowingBuffer windower;

        private uint sampleWindowSize;
        private uint chunkSize;
        private uint samplingFrequency;

        /// <summary>
        /// Overwritten by every calculateFFT call that reaches the transform, so it describes the
        /// most recent window.
        /// </summary>
        private AudioTimestamp actualTimestamp;

        private AbstractScoreFollower scoreFollower;

        private AbstractIpmCalculator ipmCalculator;

        private MusicPartManager musicPartManager;

        /// <param name="parameters">Parameters with which to operate. May not be null.</param>
        public SolnoLorCore(ISolnoLorFactory factory, Parameters parameters, AbstractSpectralPeakFinder peakFinder) {
            this.parameters = parameters;
            this.factory = factory;
            Initialized = false;
            // Built once here rather than in initialize, so the same object survives
            // re-initialization and is handed to every new history maker and tone finder.
            instrumentAudioCharacteristics = new InstrumentAudioCharacteristics(parameters);
            this.peakFinder = peakFinder;
        }

        /// <summary>
        /// A utilized toolset defining initial characteristics of the tone finding. Consists of an adaption of acting harmonics property and
        /// of relative order damping.
        /// </summary>
        private InstrumentAudioCharacteristics instrumentAudioCharacteristics;

        #region Getters and Setters

        /// <summary>
        /// The time stamp that corresponds to time of transformed data
        /// </summary>
        public AudioTimestamp ActualTimestamp {
            get { return actualTimestamp; }
            set { actualTimestamp = value; }
        }

        public AbstractScoreFollower ScoreFollower { get { return scoreFollower; } }

        public AbstractSpectralPeakFinder PeakFinder { get { return peakFinder; } }

        public AbstractToneFinder ToneFinder { get { return toneFinder; } }

        public AbstractIpmCalculator IpmCalculator { get { return ipmCalculator; } }

        public IFourierTransform FourierTransform { get { return fourierTransform; } }

        public FourierTransform IntensityLookupFourierTransform { get { return intensityLookupFourierTransform; } }

        public IFourierTransform FourierTransform2 { get { return fourierTransform2; } }

        public AbstractSpectralPhaseRegionFinder PhaseRegionFinder { get { return phaseRegionFinder; } }

        public HistoryMaker HistoryMaker { get { return historyMaker; } }

        public Parameters Parameters { get { return parameters; } }

        public MusicActivityDetector MusicActivityDetector { get { return musicActivityDetector; } }
        #endregion

        /// <summary>
        /// Can be called again to rebuild with changed parameter values: the sizes are read first,
        /// then Dispose releases the previous history maker and score follower before replacements
        /// are built.
        /// </summary>
        public void initialize() {
            chunkSize = parameters.ChunkSize.Value;
            samplingFrequency = parameters.SamplingFrequency.Value;
            sampleWindowSize = parameters.SampleWindowSize.Value;

            // Clears Initialized and disposes the old history maker and score follower, so a score
            // follower must be recreated with createScoreFollower afterwards.
            Dispose();
            fourierTransform = factory.constructFourierTransform((int)sampleWindowSize);
            fourierTransform2 = factory.constructFourierTransform((int)chunkSize);
            windower = new WindowingBuffer(sampleWindowSize);

            historyMaker = new HistoryMaker(parameters, instrumentAudioCharacteristics, 1);

            // The resolution comes from the same window size and sampling frequency that size the
            // main transform.
            toneFinder = new ToneFinding.ToneFinder(FftHelper.calcFrequencyResolution(sampleWindowSize, samplingFrequency),
                                                    historyMaker, parameters, instrumentAudioCharacteristics);
            phaseRegionFinder = new MultiHypothesesPhaseRegionFinder(FftHelper.calcFFTLength(sampleWindowSize));

            Initialized = true;
        }

        /// <summary>
        /// Does nothing on a null sheet. Otherwise any existing follower is disposed first, and the
        /// new one shares this core's current history maker, so call this after initialize.
        /// </summary>
        public void createScoreFollower(MusicSheet musicSheet) {
            if (musicSheet != null) {
                musicPartManager = musicSheet.MusicPartManager;

                if (scoreFollower != null) {
                    scoreFollower.Dispose();
                    scoreFollower = null;
                }
                Fraction userStartTime = musicSheet.getEnrolledSelectionStartTimeStampWorkaround();
                // Writes the user start tempo into the sheet's own playback setting, changing the
                // caller's sheet before the follower reads that setting.
                musicSheet.SheetPlaybackSetting.BeatsPerMinute = musicSheet.UserStartTempoInBPM;
                scoreFollower = new FaultTolerantPredictingScoreFollower(musicPartManager, musicSheet.SheetPlaybackSetting, historyMaker, userStartTime, parameters);
            }
        }

        /// <summary>
        /// Does nothing on a null sheet, leaving any earlier calculator in place. One minimum time
        /// step sizes both the IPM tone storage and the calculator.
        /// </summary>
        public void createIpmManager(MusicSheet musicSheet) {
            if (musicSheet != null) {
                musicPartManager = musicSheet.MusicPartManager;
                Fraction minimumTimestepLength = musicSheet.SheetPlaybackSetting.getDurationAsNoteDuration(1000, 1024);
                List<IpmTonesTimestepStorage> ipmData = IpmTonesCreator.create(musicSheet, minimumTimestepLength);
                ipmCalculator = new IpmCalculator(ipmData, minimumTimestepLength, musicSheet.SelectionStart, musicSheet.SelectionEnd);
            }
        }

        /// <summary>
        /// Performs the fourier transformation with the given data, and popultes the spectral information member,
        /// and updates the actual time stamp.
        /// </summary>
        public void calculateFFT(short[] timeDataChunk, out float[] spectralAmplitude, out float[] spectralPhase, out float[] audioSampleData) {
            // Before the first initialize there is no transform, and all three outputs are null.
            if (fourierTransform == null) {
                spectralAmplitude = null;
                spectralPhase = null;
                audioSampleData = null;
                return;
            }

            uint chunkStart, chunkEnd;
            short[] data = windower.getNextBuffer(timeDataChunk, out chunkStart, out chunkEnd);

            audioSampleData = new float[data.Length];
            // Array.Copy widens each short to float; windowing and the transform work on this
            // copy, not on the windower's buffer.
            Array.Copy(data, audioSampleData, data.Length);

            actualTimestamp = new AudioTimestamp(chunkStart, chunkEnd, chunkSize, samplingFrequency, (ushort)2);
            // The window is applied in place, so the audioSampleData handed back is already
            // windowed; with 0.5 each fade covers half the length, tapering the whole window.
            fourierTransform.computeSpectrum(applyCustomHanningWindow(ref audioSampleData, 0.5f));
            // Amplitude and Phase are cloned so the returned arrays keep their values when the
            // transform is reused on the next call.
            float[] amp = (float[])fourierTransform.Amplitude.Clone();
            spectralAmplitude = amp;
            spectralPhase = (float[])fourierTransform.Phase.Clone();
        }

        /// <summary>
        /// Each disposed member is set to null, so repeated calls skip it. The Fourier transforms
        /// and windowing buffer are left in place until the next initialize replaces them.
        /// </summary>
        public void Dispose() {
            Initialized = false;

            if (historyMaker != null) {
                historyMaker.Dispose();
                historyMaker = null;
            }

            if (scoreFollower != null){
                scoreFollower.Dispose();
                scoreFollower = null;
            }
        }

        #region WindowMethods

        /// <summary>
        /// Applies a custom Hanning window to the given signal. The relative fade length is relative to the signal length (between 0.0 and 1.0).
        /// </summary>
        /// <param name="data">The signal data.</param>
        /// <param name="relFadeLength">Must be between 0.0 and 1.0.</param>
        private short[] applyCustomHanningWindow(ref short[] data, float relFadeLength) {
            // Scales the first and last fadeLength samples by a mirrored raised-cosine ramp,
            // writing into the array it returns. Example: 1024 samples with 0.5 give fadeLength
            // 512 and phaseStep pi/512, so samples 0 and 1023 get weight 0 and samples 256 and 767
            // get 0.5. The cast truncates toward zero.
            int signalSize = data.Length;
            int fadeLength = (int)(signalSize * relFadeLength);
            double tempValueOfDataSample;
            double phaseStep = Math.PI / fadeLength;

            for (int i = 0; i < fadeLength; i++) {
                tempValueOfDataSample = 0.5 * (1.0 - Math.Cos(phaseStep * i));
                data[i] = (short)(tempValueOfDataSample * data[i]);
                int mirroredIndex = signalSize - 1 - i;
                data[mirroredIndex] = (short)(tempValueOfDataSample * data[mirroredIndex]);
            }
            return data;
        }

        /// <summary>
        /// Same ramp for float samples, without truncation. With an odd length and 0.5 the middle
        /// sample stays unscaled, since fadeLength rounds down: 1025 samples give 512.
        /// </summary>
        private float[] applyCustomHanningWindow(ref float[] data, float relFadeLength) {
            int signalSize = data.Length;
            int fadeLength = (int)(signalSize * relFadeLength);
            double tempValueOfDataSample;
            double phaseStep = Math.PI / fadeLength;

            for (int i = 0; i < fadeLength; i++) {
                tempValueOfDataSample = 0.5 * (1.0 - Math.Cos(phaseStep * i));
                data[i] = (float)(tempValueOfDataSample * data[i]);
                int mirroredIndex = signalSize - 1 - i;
                data[mirroredIndex] = (float)(tempValueOfDataSample * data[mirroredIndex]);
            }
            return data;
        }
        #endregion
    }
}
