/*
 * Analyses a recording by splitting it into half-overlapping FFT chunks and marking the chunks
 * where beats occur. trackBeat runs the whole sequence: it mixes the audio to mono and finds where
 * the audible part starts and ends. It then builds the shared chunk array and inverse-transforms a
 * Boxfilter-limited spectrum so TrackDrumBeats can find threshold onsets. Next it removes the
 * lowest bins through HarmonicsRemover to feed a SignalRiseDetector, and finally stamps BeatFactor
 * and BeatSecond onto the nearest chunks. The chunk array is instance state, so trackBeat (reached
 * through synchronize) must run before getFftChunksForMeasure reads it. The static rubber-band
 * helpers fill gaps between fitted nodes, grow an optimisation outwards from a seed range, and
 * share one fit maximum across nodes.
 */
using MathNet.Numerics.LinearAlgebra;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Algorithms.RubberBandFitting;
using SolnoLor.Common.Algorithms.SignalProcessing;
using SolnoLor.Common.Audio;
using SolnoLor.Common.Audio.Wav;
using SolnoLor.Common.Collections;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Statistics;
using SolnoLor.Common.Statistics.Filter;
using SolnoLor.Common.Statistics.Filter.FourierFilter;
using SolnoLor.MusicalScore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching
{
    public class AudioToSheetSync : IAudioToMusicSheetSync
    {
        /// <summary>
        /// Builds the inverse transforms used in filterAndTransformToTimeSignal and is handed on to
        /// HarmonicsRemover.
        /// </summary>
        private ISolnoLorFactory _fftFactory;

        private HarmonicsRemover _harmonicsRemover;

        /// <summary>
        /// Hop between chunk starts and the unit for converting seconds to chunk indices; with a
        /// chunk size of 4096 it is 2048 samples.
        /// </summary>
        private int _samplesIncrementStep;
        private int _chunkSize;
        /// <summary>
        /// One entry per hop, filled by trackBeat through computeOverlappingFourierChunks and then
        /// annotated with beat marks.
        /// </summary>
        private FFTChunk[] _fftChunkList;

        public float[] TestFilteredSignal;

        private IGraphViewer _graphViewer;
        private IAudioRecorder _wavSaver;

        /// <summary>
        /// Audible start and end in seconds, set by findAudioSignalBounds; before a detection they
        /// default to 0 and the full signal length.
        /// </summary>
        private float _audioStart;
        private float _audioEnd;

        public AudioToSheetSync(ISolnoLorFactory fftFactory, int chunkSize, IAudioRecorder wavSaver, IGraphViewer graphViewer)
        {
            _fftFactory = fftFactory;

            _chunkSize = chunkSize;
            // Half the chunk size gives 50% overlap; integer division rounds an odd chunk size
            // down.
            _samplesIncrementStep = _chunkSize / 2;
            _wavSaver = wavSaver;
            _graphViewer = graphViewer;
        }

        public List<Tuple<Fraction, float>> synchronize(IMusicSheet musicSheet, AudioFile audioFile)
        {
            // Beat tracking fills _fftChunkList and its beat marks as a side effect.
            trackBeat(audioFile);

            List<Tuple<Fraction, float>> t = new List<Tuple<Fraction, float>>();
            return t;
        }

        /// <summary>
        /// Replaces every node whose FitFuction is null with a new node that carries only PosX, so
        /// the new nodes still count as unfitted for the other helpers.
        /// </summary>
        private static void interpolateMissingNodes(RubberBandNode[] rubberBandNodes)
        {
            int startedSeqIndex = -1;
            int cntMissingNodes = 0;
            for (int i = 0; i < rubberBandNodes.Length; i++)
            {
                RubberBandNode node = rubberBandNodes[i];
                if (node.FitFuction != null)
                {
                    if (cntMissingNodes > 0)
                    {
                        // Interior gap: positions are spaced evenly between the fitted node at
                        // startedSeqIndex and this one; fitted nodes at 10 and 16 with two missing
                        // between give 14 and then 12, walking backwards.
                        if (startedSeqIndex >= 0)
                        {
                            float distFound = node.PosX - rubberBandNodes[startedSeqIndex].PosX;
                            float deltaSeqDiv = distFound / (1 + cntMissingNodes);
                            float posX = node.PosX;
                            for (int j = i - 1; j > startedSeqIndex; j--)
                            {
                                posX -= deltaSeqDiv;
                                rubberBandNodes[j] = new RubberBandNode() { PosX = posX };
                            }
                        }
                        else
                        {
                            // Leading gap: spacing comes from this node and its Next; if Next is
                            // also unfitted, this node is counted as missing and is overwritten
                            // once a fitted node with a fitted Next is found.
                            if (node.Next.FitFuction == null)
                            {
                                cntMissingNodes++;
                                continue;
                            }
                            float dist = node.Next.PosX - node.PosX;
                            float posX = node.PosX;
                            for (int j = i - 1; j >= 0; j--)
                            {
                                // Clamped at 0, so a first fitted node at 5 with spacing 3 and
                                // three missing nodes before it gives 2, 0, 0.
                                posX = Math.Max(0, posX - dist);
                                rubberBandNodes[j] = new RubberBandNode() { PosX = posX };
                            }
                        }
                        cntMissingNodes = 0;
                    }
                    startedSeqIndex = i;
                }
                else { cntMissingNodes++; }
            }
            // Trailing gap: extrapolates forwards with the spacing of the last two positioned
            // nodes, so at least two nodes must precede it; positions 17 and 20 with two missing
            // give 23 and 26.
            if (cntMissingNodes > 0)
            {
                Single finalX = rubberBandNodes[rubberBandNodes.Length - cntMissingNodes - 1].PosX;
                float dist = finalX - rubberBandNodes[rubberBandNodes.Length - cntMissingNodes - 2].PosX;
                for (int j = rubberBandNodes.Length - cntMissingNodes; j < rubberBandNodes.Length; j++)
                {
                    finalX += dist;
                    rubberBandNodes[j] = new RubberBandNode() { PosX = finalX };
                }
            }
        }

        /// <summary>
        /// Seeds the optimizer with the fitted nodes in [startIndex, endIndex], then grows the
        /// range by one node on each side per Optimize call until it covers the array.
        /// </summary>
        private static void optimizeRubberBandMatch(RubberBandFit optimizer, RubberBandNode[] rubberBandNodes, int startIndex, int endIndex)
        {
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (rubberBandNodes[i].FitFuction != null)
                {
                    optimizer.AddNodeAtEnd(rubberBandNodes[i]);
                }
            }

            // The loop runs max(startIndex + 1, Length - endIndex) times; for Length 10 with a
            // seed of 4..5 that is 5 Optimize calls before any outer node is missed.
            while (startIndex >= 0 || endIndex < rubberBandNodes.Length)
            {
                optimizer.Optimize();
                startIndex--;
                endIndex++;

                if (startIndex >= 0)
                {
                    if (rubberBandNodes[startIndex].FitFuction != null)
                    {
                        optimizer.AddNodeAtFront(rubberBandNodes[startIndex]);
                    }

                }
                if (endIndex < rubberBandNodes.Length)
                {
                    if (rubberBandNodes[endIndex].FitFuction != null)
                    {
                        optimizer.AddNodeAtEnd(rubberBandNodes[endIndex]);
                    }
                }
            }

            // 50 extra passes let the full band settle after its last node has been added.
            for (int i = 0; i < 50; i++)
            {
                optimizer.Optimize();
            }
        }

        /// <summary>
        /// Finds the largest GlobalFitMaximumY among fitted nodes and writes it back to all of
        /// them. Because the search starts from 0, the result is 0 when no node is fitted or every
        /// maximum is negative.
        /// </summary>
        private static float findGlobalMeasureFitMaxValue(RubberBandNode[] rubberBandNodes)
        {
            float maxFitValue = 0;
            foreach (RubberBandNode r in rubberBandNodes)
            {
                if (r.FitFuction != null)
                {
                    maxFitValue = Math.Max(maxFitValue, r.GlobalFitMaximumY);
                }
            }
            foreach (RubberBandNode r in rubberBandNodes)
            {
                if (r.FitFuction != null)
                {
                    r.GlobalFitMaximumY = maxFitValue;
                }
            }
            return maxFitValue;
        }

        /// <summary>
        /// Sorts the gaps between consecutive times and averages the middle band; 11 times give 10
        /// gaps, and the average is taken between sorted positions 4 and 6, which keeps outlier
        /// gaps out.
        /// </summary>
        private static float calcMedianMeasureLength(float[] bestMatchingTimes)
        {
            SortedBuffer diffs = new SortedBuffer();
            for (int i = 0; i < bestMatchingTimes.Length - 1; i++)
            {
                diffs.AddSortedAscending(bestMatchingTimes[i + 1] - bestMatchingTimes[i]);
            }
            return diffs.GetAveraged((int)(0.4f * (bestMatchingTimes.Length - 1)), (int)(0.6f * (bestMatchingTimes.Length - 1)));
        }

        /// <summary>
        /// Builds one candidate per hop inside a 30-second window centred on the timestamp. Each
        /// candidate holds one measure's worth of consecutive windowed spectra plus a weight.
        /// </summary>
        private List<MeasureDerivedChunkElements> getFftChunksForMeasure(float enrolledTimeStampSecond, float measureLength, float samplingFrequency)
        {
            float windowSizeInSeconds = 30;

            float minSecond = enrolledTimeStampSecond - windowSizeInSeconds / 2;
            float maxSecond = enrolledTimeStampSecond + windowSizeInSeconds / 2;
            List<MeasureDerivedChunkElements> measureDerivedChunkElements = new List<MeasureDerivedChunkElements>();

            // Measure length in hops: 2 s at 44100 Hz with a hop of 2048 gives round(43.07) = 43
            // chunks.
            int sizeInChunks = (int)Math.Round(measureLength * samplingFrequency / _samplesIncrementStep);
            // Capped so the last candidate's 43 (or sizeInChunks) chunks stay inside the chunk
            // array; the loop bound is exclusive.
            int maxStepIndex = (int)Math.Min(_fftChunkList.Length - sizeInChunks, Math.Round(maxSecond * samplingFrequency / _samplesIncrementStep));
            int minStepIndex = (int)Math.Max(0, Math.Round((minSecond) * samplingFrequency / _samplesIncrementStep));

            for (int windowStartStep = minStepIndex; windowStartStep < maxStepIndex; windowStartStep++)
            {
                float currentSecond = windowStartStep * _samplesIncrementStep / samplingFrequency;
                // The first argument equals currentSecond, so the weight falls from 1 at the
                // timestamp to 0 at ±15 s.
                float midWeight = parabolicWeightFunction((windowStartStep / samplingFrequency) * _samplesIncrementStep, enrolledTimeStampSecond, windowSizeInSeconds);
                float beatFactor = _fftChunkList[windowStartStep].BeatFactor;
                // Unmarked chunks keep 0.85 of the weight. A chunk marked 0.97 gets 0.85/0.97 ≈
                // 0.876, and one marked 0.85 gets the full weight, so beat chunks are favoured.
                midWeight *= 0.85f;
                if (beatFactor > 0)
                {
                    midWeight /= beatFactor;
                }
                List<float[]> measureFftChunks = new List<float[]>();
                for (int i = 0; i < sizeInChunks; i++)
                {
                    measureFftChunks.Add(_fftChunkList[windowStartStep + i].Windowedamplitude);
                }
                MeasureDerivedChunkElements measureDerivedChunkElement = new MeasureDerivedChunkElements(measureFftChunks, midWeight, currentSecond);
                measureDerivedChunkElements.Add(measureDerivedChunkElement);
            }
            return measureDerivedChunkElements;
        }

        /// <summary>
        /// Triangular weight: 1 at the centre, linear down to 0 at half the window, 0 outside; with
        /// a 30 s window, 7.5 s off-centre gives 0.5.
        /// </summary>
        private float linearWeightFunction(float second, float center, float windowSizeInSeconds)
        {
            float win2 = windowSizeInSeconds / 2;

            float weight = second - center;
            if (weight < -win2 || weight > win2)
            {
                return 0;
            }
            else if (weight < 0)
            {
                return (weight / win2 + 1);
            }
            else
            {
                return (weight / -win2 + 1);
            }
        }

        /// <summary>
        /// Returns 1 - (|offset| / half window)^1.4, with no clamping, so values go negative beyond
        /// the half window. With a 30 s window, 7.5 s off-centre gives about 0.621.
        /// </summary>
        private float parabolicWeightFunction(float second, float center, float windowSizeInSeconds)
        {
            float win2 = windowSizeInSeconds / 2;
            float weight = Math.Abs(second - center) / win2;

            return 1 - 1 * Convert.ToSingle(Math.Pow(weight, 1.4f));
        }

        private void findAudioSignalBounds(short[] signal, float samlingRate)
        {
            // Level is 1% of the value MathExtensions.findMax returns; the comparisons are signed,
            // so only positive excursions count.
            float maxAmp = MathExtensions.findMax(signal) * 0.01f;
            int threshold = 6;

            _audioStart = 0;
            _audioEnd = (signal.Length - 1) / samlingRate;

            // The start is the first sample above the level whose next five samples are at least
            // the level, converted to seconds; an onset at sample 22050 at 44100 Hz gives 0.5 s.
            for (int i = 0; i < signal.Length; i++)
            {
                if (signal[i] > maxAmp)
                {
                    bool isRisingEnve = true;
                    int k = 1;
                    for (; k < threshold; k++)
                    {
                        if (signal[i + k] < maxAmp)
                        {
                            isRisingEnve = false;
                        }
                    }
                    if (isRisingEnve)
                    {
                        _audioStart = i / samlingRate;
                        break;
                    }
                    // After a failed run, k is 6, so together with the loop increment the scan
                    // resumes seven samples later.
                    i += k;
                }
            }
            // The end is searched backwards in the same way, starting 50 samples short of the last
            // sample.
            for (int i = signal.Length - 51; i > 0; i--)
            {
                if (signal[i] > maxAmp)
                {
                    bool isRisingEnve = true;
                    int k = 1;
                    for (; k < threshold; k++)
                    {
                        if (signal[i - k] < maxAmp)
                        {
                            isRisingEnve = false;
                        }
                    }
                    if (isRisingEnve)
                    {
                        _audioEnd = i / samlingRate;
                        break;
                    }
                    i -= k;
                }
            }
        }

        public void trackBeat(AudioFile audioFile)
        {
            short[] signal = audioFile.Samples;
            // Multichannel audio is mixed down so every later step works on a single sample
            // stream.
            if (audioFile.NumberOfChannels > 1)
            {
                signal = audioFile.GetMonoSamples;
            }

            findAudioSignalBounds(signal, audioFile.SamplingRateInHz);

            _fftChunkList = computeOverlappingFourierChunks(signal, _samplesIncrementStep, _chunkSize);
            Boxfilter filter = new Boxfilter(50.0f, 110.0f);
            // The Boxfilter works on each chunk's raw amplitude over a frequency axis from 0 to
            // Nyquist, and the result is stitched back into a time signal.
            float[] filteredSignal = filterAndTransformToTimeSignal(filter, audioFile.SamplingRateInHz);

            // Onsets are counted where the rectified signal passes 40% of its peak, with a 0.04 s
            // hold and events longer than 0.15 s discarded.
            List<float> bigDrumBeatSecondsList = TrackDrumBeats(filteredSignal, 0.40f, audioFile.SamplingRateInHz, 0.04f, 0.15f);

            _harmonicsRemover = new HarmonicsRemover();
            _harmonicsRemover.Initialize(_fftFactory, (int)audioFile.SamplingRateInHz, _chunkSize);

            short[][] filteredChunks = new short[_fftChunkList.Length][];

            float[] hihatFilteredSignal = new float[signal.Length];

            // Each iteration zeroes the lowest 1000 bins of that chunk's stored Amplitude in place
            // and writes its 2048 samples to its own slice of the output, so parallel writes never
            // overlap.
            Parallel.For(0, _fftChunkList.Length, (i) =>
            {
                FFTChunk chunk = _fftChunkList[i];
                short[] filteredChunk = _harmonicsRemover.removeHarmonicContent(chunk.Amplitude, chunk.Windowedamplitude, chunk.Phase);
                filteredChunks[i] = filteredChunk;
                // Chunks whose slice would run past the end of the output buffer are left out.
                if (1024 + (i + 1) * filteredChunk.Length <= hihatFilteredSignal.Length)
                {
                    // shift signal by one chunk to avoid reverb from drum beat
                    for (int j = 0; j < filteredChunk.Length; j++)
                    {
                        hihatFilteredSignal[1024 + i * filteredChunk.Length + j] = filteredChunk[j];
                    }
                }
            });

            SignalRiseDetector detector = new SignalRiseDetector((int)audioFile.SamplingRateInHz, 0.1f, 0.01f, 0.1f);
            List<SignalRiseDetector.RiseEvent> riseEvents = detector.calculate(hihatFilteredSignal, 0f);

            List<float> hihatBeatSecondsList = new List<float>();
            foreach (SignalRiseDetector.RiseEvent riseEvent in riseEvents)
            {
                hihatBeatSecondsList.Add(riseEvent.timestamp);
            }


            // The low-band marks are applied second, so a chunk hit by both lists ends with factor
            // 0.85 and the low-band BeatSecond.
            weightingSignalWithBeats(hihatBeatSecondsList, (int)audioFile.SamplingRateInHz, 0.97f);
            weightingSignalWithBeats(bigDrumBeatSecondsList, (int)audioFile.SamplingRateInHz, 0.85f);
        }

        /// <summary>
        /// Maps each beat time to the nearest hop index and overwrites that chunk's marks; later
        /// beats on the same index replace earlier ones.
        /// </summary>
        private void weightingSignalWithBeats(List<float> beatList, int samplingRate, float weightFactor)
        {
            foreach (float beatSecond in beatList)
            {
                float secondsByStep = (float)_samplesIncrementStep / samplingRate;
                // At 44100 Hz with a hop of 2048, a step lasts about 0.04644 s, so a beat at 1.0 s
                // lands on round(21.53) = 22; indices past the end are clamped to the last chunk.
                int index = Math.Min(_fftChunkList.Length - 1, (int)Math.Round(beatSecond / secondsByStep));
                _fftChunkList[index].BeatFactor = weightFactor;
                _fftChunkList[index].BeatSecond = beatSecond;
            }
        }

        private float matchingDivisionFit(List<float> peakList, int numberOfDivisionParts)
        {
            peakList = peakList.OrderBy(x => x).ToList();
            SignalPeak bestDivisionPeakResult = new SignalPeak();

            float largestPeak = peakList[0];
            float smallestPeak = peakList[peakList.Count - 1];
            float smallestPartWidth = smallestPeak / numberOfDivisionParts;

            List<Tuple<float, float>> divisionTuples = new List<Tuple<float, float>>();
            for (int i = 0; i < peakList.Count; i++)
            {
                float divBase = peakList[i];
                float divRest = divBase / (float)Math.Floor(divBase / smallestPartWidth);
                divisionTuples.Add(new Tuple<float, float>(divRest, divBase));
            }





            float result = 1;
            return result;
        }



        /// <summary>
        /// Returns one chunk per full hop. Each holds the raw amplitude and phase plus a windowed,
        /// background-reduced amplitude.
        /// </summary>
        public static FFTChunk[] computeOverlappingFourierChunks(short[] signalData, int stepSize, int chunkSize) {
            // Integer division drops a trailing partial hop: 10000 samples with a hop of 2048 give
            // 4 chunks.
            int stepCount = (signalData.Length / stepSize);
            FFTChunk[] fftChunkList = new FFTChunk[stepCount];

            for (int i = 0; i < fftChunkList.Length; i++)
            {
                fftChunkList[i] = new FFTChunk();
            }
            float[] normalChunkSizedSignal = new float[(chunkSize)];
            // Chunk 0 holds only the first stepSize samples and is zero-padded to chunkSize.
            Array.Copy(signalData, 0, normalChunkSizedSignal, 0, stepSize);

            IFourierTransform fft = new LomontFFT((chunkSize));
            fft.computeSpectrum(normalChunkSizedSignal);

            float[] amp = new float[fft.Amplitude.Length];
            Array.Copy(fft.Amplitude, 0, amp, 0, fft.Amplitude.Length);
            fftChunkList[0].Amplitude = amp;

            // The window is applied in place after the raw spectrum is taken, so the stored phase
            // and amplitude come from the unwindowed signal. The arrays are copied out before this
            // second computeSpectrum call on the same transform object.
            FftHelper.applyCustomHanningWindow(ref normalChunkSizedSignal, 0.5f);
            fft.computeSpectrum(normalChunkSizedSignal);

            float[] ampW = new float[fft.Amplitude.Length];
            Array.Copy(fft.Amplitude, 0, ampW, 0, fft.Amplitude.Length);
            removeBackground(ampW);

            fftChunkList[0].Windowedamplitude = ampW;
            float[] phase = new float[fft.Phase.Length];
            Array.Copy(fft.Phase, 0, phase, 0, fft.Phase.Length);
            fftChunkList[0].Phase = phase;

            // Each iteration has its own buffer and transform and writes only its own array entry;
            // chunk 0 is handled above because the loop starts at 1.
            Parallel.For(1, stepCount, (stepIndex) =>
            {
                float[] normalChunkSizedSignalP = new float[(chunkSize)];
                // Chunk k (k ≥ 1) starts at (k - 1) * stepSize, so its second half covers samples
                // k * stepSize onwards.
                Array.Copy(signalData, (stepIndex - 1) * stepSize, normalChunkSizedSignalP, 0, chunkSize);

                IFourierTransform fftP = new LomontFFT((chunkSize));
                fftP.computeSpectrum(normalChunkSizedSignalP);

                float[] ampP = new float[fftP.Amplitude.Length];
                Array.Copy(fftP.Amplitude, 0, ampP, 0, fftP.Amplitude.Length);
                fftChunkList[stepIndex].Amplitude = ampP;
                float[] phaseP = new float[fftP.Phase.Length];
                Array.Copy(fftP.Phase, 0, phaseP, 0, fftP.Phase.Length);
                fftChunkList[stepIndex].Phase = phaseP;

                FftHelper.applyCustomHanningWindow(ref normalChunkSizedSignalP, 0.5f);
                fftP.computeSpectrum(normalChunkSizedSignalP);

                float[] ampWP = new float[fftP.Amplitude.Length];
                Array.Copy(fftP.Amplitude, 0, ampWP, 0, fftP.Amplitude.Length);
                removeBackground(ampWP);

                fftChunkList[stepIndex].Windowedamplitude = ampWP;
            });
            return fftChunkList;
        }

        /// <summary>
        /// Subtracts a running median over 51 bins from the spectrum and clamps the result at 0,
        /// leaving peaks that stand out from their neighbourhood. At least 51 bins are required.
        /// </summary>
        private static void removeBackground(float[] amplitudeData)
        {
            float[] backgroundNoise = new float[amplitudeData.Length];
            float value;
            int noBgSmpWnd = (50 + 1);
            int noBgSmpWnd2 = ((noBgSmpWnd - 1) / 2);

            int lastBin = amplitudeData.Length - 1;
            SortedBuffer bgSampleBuffer = new SortedBuffer();

            // The first 25 bins are preloaded so the buffer is already half full when the first
            // background value is produced.
            for (int i = 0; i < noBgSmpWnd2; i++)
            {
                value = amplitudeData[i];
                bgSampleBuffer.AddSortedAscending(value);
            }
            // The buffer grows from 26 to 51 values, and the middle element (i / 2) becomes the
            // background for bins 0 to 25.
            for (int i = noBgSmpWnd2; i < noBgSmpWnd; i++)
            {
                value = amplitudeData[i];
                int midIndex = i / 2;

                bgSampleBuffer.AddSortedAscending(value);
                backgroundNoise[i - noBgSmpWnd2] = bgSampleBuffer.Get(midIndex);
            }
            int zeroMidIndex = noBgSmpWnd / 2;
            // Sliding window: removing bin i - 51 and adding bin i centres the buffer on bin i -
            // 25; the background there is the average around sorted positions 24 to 26.
            for (int i = noBgSmpWnd; i <= lastBin; i++)
            {
                value = amplitudeData[i];
                float removedValue = amplitudeData[i - noBgSmpWnd];
                bgSampleBuffer.RemoveAndAddSortedAscending(removedValue, value);
                backgroundNoise[i - noBgSmpWnd2] = bgSampleBuffer.GetAveraged(zeroMidIndex - 1, zeroMidIndex + 1);
            }

            // The last 25 bins reuse the last computed value; with 2048 bins, bins 2023 to 2047
            // copy the value of bin 2022.
            int jDiff = lastBin - noBgSmpWnd2 + 1;
            for (int j = jDiff; j <= lastBin; j++)
            {
                backgroundNoise[j] = backgroundNoise[jDiff - 1];
                var value1 = backgroundNoise[jDiff - 1];
                backgroundNoise[j] = value1;
            }
            for (int i = 0; i < amplitudeData.Length; i++)
            {
                amplitudeData[i] = Math.Max(0, amplitudeData[i] - backgroundNoise[i]);
            }
        }



        /// <summary>
        /// Rebuilds a continuous time signal from the filtered spectra, taking stepsize samples per
        /// chunk.
        /// </summary>
        private float[] filterAndTransformToTimeSignal(Boxfilter filter, float samplingFrequencyInHz)
        {
            int stepsize = this._chunkSize / 2;
            int chunkCount = this._fftChunkList.Length;
            float[] filteredSignal = new float[chunkCount * stepsize];

            Parallel.For(0, chunkCount, (chunkIndex) =>
            {
                // The amplitude is cloned so the filter works on its own copy and not on the
                // chunk's stored spectrum.
                EvenlySpacedDataObject filterDataObject = new EvenlySpacedDataObject((float[])this._fftChunkList[chunkIndex].Amplitude.Clone(),
                    0, samplingFrequencyInHz / 2);
                EvenlySpacedDataObject filteredResult = filter.FilterData(filterDataObject);

                IFourierTransform ift = _fftFactory.constructFourierTransform(this._chunkSize);
                // The filtered amplitude is paired with the unwindowed phase stored for the same
                // chunk.
                float[] newSignalChunk = ift.computeTimeSignal(filteredResult.getData(), this._fftChunkList[chunkIndex].Phase);

                // Only the second half of each inverse chunk is kept; for chunk k ≥ 1 that half
                // matches source samples from k * stepsize, so slices abut without overlap.
                Array.Copy(newSignalChunk, stepsize, filteredSignal, stepsize * chunkIndex, stepsize);
            });
            return filteredSignal;
        }

        public List<float> TrackDrumBeats(float[] filteredSignal, float relativeTreshold, float samplingFrequencyHz, float trackingDurationInSeconds, float maxTrackingDurationInSeconds)
        {
            float altMax = 0;
            // First pass rectifies the caller's array in place and finds its peak.
            for (int i = 0; i < filteredSignal.Length; i++)
            {
                float value = (float)Math.Abs(filteredSignal[i]);
                filteredSignal[i] = value;

                if (value > altMax)
                {
                    altMax = value;
                }
            }

            List<float> beatSamplesList = new List<float>();
            float treshold = altMax * relativeTreshold;
            bool isDrumingEventActive = false;
            int maxTrackingDurationInSamples = (int)(maxTrackingDurationInSeconds * samplingFrequencyHz);
            // With 44100 Hz and the trackBeat arguments, the hold is about 1764 samples and the
            // maximum event length about 6615.
            int wasDrumingCounterFullLength = (int)(trackingDurationInSeconds * samplingFrequencyHz);
            int wasDrumingCounter = 0;
            int wasDrumingStartSample = 0;
            int wasDrumingEndSample = 0;
            float lastValue = filteredSignal[0];
            for (int i = 0; i < filteredSignal.Length; i++)
            {
                float currentValue = filteredSignal[i];
                // A rising crossing opens an event only when no hold is running; any rising
                // crossing restarts the hold, so onsets closer than the hold merge into one event.
                if (currentValue > treshold)
                {
                    if (lastValue <= treshold)
                    {
                        if (wasDrumingCounter == 0)
                        {
                            wasDrumingStartSample = i;
                            isDrumingEventActive = true;
                        }
                        wasDrumingCounter = wasDrumingCounterFullLength;
                    }
                }
                else
                {
                    // A falling crossing records where the event dropped back below the threshold.
                    if (lastValue > treshold)
                    {
                        wasDrumingEndSample = i;
                    }
                }
                if (isDrumingEventActive)
                {
                    wasDrumingCounter--;
                    // The event closes once a full hold passes without a new rising crossing; only
                    // events whose start-to-end span is within the maximum are kept, reported as
                    // the start time in seconds.
                    if (wasDrumingCounter < 0)
                    {
                        wasDrumingCounter = 0;
                        isDrumingEventActive = false;
                        int wasDrumingDurationInSample = wasDrumingEndSample - wasDrumingStartSample;
                        if (wasDrumingDurationInSample <= maxTrackingDurationInSamples)
                        {
                            float beatSample = ((float)(wasDrumingStartSample) / samplingFrequencyHz);
                            beatSamplesList.Add(beatSample);
                        }
                    }
                }
                lastValue = currentValue;
            }
            return beatSamplesList;
        }

        #region Write Signal

        private void SaveSignalToWav(double[] signal)
        {
            short[] shortSignal = new short[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                // Values are clamped to the short range before the cast, which truncates the
                // fraction: 40000.5 becomes 32767 and -12.7 becomes -12.
                shortSignal[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (signal[i])));
            }
            SaveSignalToWav(shortSignal);
        }

        private void SaveSignalToWav(float[] signal)
        {
            short[] shortSignal = new short[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                shortSignal[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (signal[i])));
            }
            SaveSignalToWav(shortSignal);
        }

        private void SaveSignalToWav(short[] signal)
        {
            if (_wavSaver == null)
            {
                return;
            }

            // The recorder is disposed after one write, so it must implement IDisposable; with no
            // recorder the call does nothing.
            _wavSaver.addAudioData(signal);
            ((IDisposable)_wavSaver).Dispose();
        }

        #endregion
    }
}
