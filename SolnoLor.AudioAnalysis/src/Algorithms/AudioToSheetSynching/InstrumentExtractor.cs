/*
 * Loads saved score-follower positions and a score, then rebuilds one staff from a recording by
 * masking each 1024-sample spectrum with the notes expected at that position. writeToFile has to
 * run first: it serialises the shared static mappings list with DataContractSerializer and then
 * clears it. extract later reads the same file back as a list of four-value tuples, one per chunk.
 * For each chunk, extract turns its tuple into a score position and asks the IpmCalculator which
 * tone group is sounding. It then multiplies the chunk's amplitude by a mask built from those
 * notes, inverts it with the original phase and appends the samples to the recorder.
 */
using SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Algorithms.SignalProcessing;
using SolnoLor.Common.Audio.Wav;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Statistics;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.ScoreIO;
using SolnoLor.MusicalScore.VoiceData;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Linq;

namespace SolnoLor.AudioAnalysis.Algorithms.AudioToSheetSynching
{
    /// <summary>
    /// Writes out the score-following results, and resynthesises one staff by masking each spectrum
    /// with the notes expected at that moment.
    /// </summary>
    public class InstrumentExtractor
    {
        /// <summary>
        /// Shared by all callers. writeToFile empties it after a successful write, and extract
        /// empties it after reading the file, so any mappings gathered before extract runs are
        /// dropped.
        /// </summary>
        public static AudioToSheetMapping mappings = new AudioToSheetMapping();


        /// <summary>
        /// Writes only if there are mappings, creating the file when it does not exist yet. If that
        /// write throws, a second attempt is made.
        /// </summary>
        public static void writeToFile()
        {
            string filePath = "D:/PS_FollowerResult.xml";
            try
            {
                // An empty list returns before the file is opened, so the previous results stay on
                // disk.
                if (mappings.AudioTimeMappingList.Count == 0)
                {
                    return;
                }
                WriteToBinaryFile(filePath, mappings.AudioTimeMappingList, false);
                mappings.clearMapping();
            }
            catch (Exception)
            {
                // The retry skips the empty check. If it also throws, the error is logged rather
                // than rethrown.
                try
                {
                    WriteToBinaryFile(filePath, mappings.AudioTimeMappingList, false);
                    mappings.clearMapping();
                }
                catch (Exception e)
                {
                    System.Reflection.MethodBase methodBase = System.Reflection.MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(Common.Enums.LogLevel.Error, methodBase.DeclaringType.Name + ": " + methodBase.Name, e);
                }
            }
        }


        public static void extract(IAudioRecorder fileRecorder, string xmlPath, AudioFile audioFile)
        {
            // Any failure in here is logged, and the recorder is disposed afterwards either way,
            // so the output keeps whatever chunks were appended before the error.
            try
            {
                int stfIdId = 1;

                MusicSheetReader reader = new MusicSheetReader(new List<IAfterSheetReadingModule>());
                XDocument doc = XDocument.Load(xmlPath);

                MusicSheet sheet = reader.createMusicSheet(new Common.FileIO.XDocumentElement(doc.Root), xmlPath);

                // Tone groups are built at this step length, and the calculator only covers the
                // sheet's selection range.
                Fraction toneLength = new Fraction(1, 16, 0, true);
                List<IpmTonesTimestepStorage> ipmNoteGroups = IpmTonesCreator.create(sheet, toneLength);

                IpmCalculator ipmCalculator = new IpmCalculator(ipmNoteGroups, toneLength, sheet.SelectionStart, sheet.SelectionEnd);

                int chunkSize = 1024;

                // Step equals chunk size, so the chunks do not overlap and can be appended back to
                // back.
                FFTChunk[] audioFFTChunks = AudioToSheetSync.computeOverlappingFourierChunks(audioFile.GetMonoSamples, chunkSize, chunkSize);



                // A missing or unreadable result file throws here and ends extraction through the
                // catch. An empty list makes the index below -1, which throws the same way.
                List<Tuple<int, int, int, float>> targetSamples = ReadFromBinaryFile<List<Tuple<int, int, int, float>>>("D:/PS_FollowerResult.xml");
                mappings.clearMapping();
                for (int i = 0; i < audioFFTChunks.Length; i++)
                {
                    // When there are more chunks than saved positions, the last position is
                    // reused.
                    Tuple<int, int, int, float> intTuple = targetSamples[Math.Min(i, targetSamples.Count - 1)];
                    // The tuple items are passed in the order 2, 3, 1, so the first stored value
                    // becomes the Fraction's third argument.
                    Fraction chunkPositionFraction = new Fraction(intTuple.Item2, intTuple.Item3, intTuple.Item1, true);
                    bool isTransition;
                    int currentIpm = ipmCalculator.GetCurrentPositionInExpectedTones(chunkPositionFraction, out isTransition);

                    // Chunks whose position lies past the last audible tone group append nothing,
                    // so the output can be shorter than the recording.
                    if (currentIpm < ipmCalculator.AudibleTones.Count)
                    {
                        List<Note> currentNotes = new List<Note>();
                        List<IpmTone> currentIpmTones = ipmCalculator.AudibleTones[currentIpm].IpmTones;
                        foreach (IpmTone ipmItem in currentIpmTones)
                        {
                            // Only notes on the staff with id 1 build the mask.
                            if (ipmItem.ParentNote.ParentStaff.IdInMusicSheet == stfIdId)
                            {
                                currentNotes.Add(ipmItem.ParentNote);
                            }
                        }

                        // The mask is built for 22050 Hz no matter what the file's rate is.
                        Single[] mask = MeasureFinder.GetExpectedSpectrumMask(currentNotes, 22050, chunkSize, false);
                        // Masking writes straight into the chunk's amplitude array.
                        Single[] newChunk = audioFFTChunks[i].Amplitude;
                        // Each amplitude bin reads the mask at the same index, which assumes the
                        // mask is at least as long as the amplitude array.
                        for (int maskIndex = 0; maskIndex < newChunk.Length; maskIndex++)
                        {
                            newChunk[maskIndex] = newChunk[maskIndex] * mask[maskIndex];
                        }
                        // A new transform is made for each chunk. Results are appended in chunk
                        // order, so output time follows chunk index.
                        IFourierTransform ift = new LomontFFT((chunkSize));
                        float[] newSignalChunk = ift.computeTimeSignal(newChunk, audioFFTChunks[i].Phase);
                        appendChunkToOutput(fileRecorder, newSignalChunk);
                    }
                }
            }
            catch (Exception e)
            {
                System.Reflection.MethodBase methodBase = System.Reflection.MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(Common.Enums.LogLevel.Error, methodBase.DeclaringType.Name + ": " + methodBase.Name, e);
            }
            ((IDisposable)fileRecorder).Dispose();
        }


        private static void appendChunkToOutput(IAudioRecorder fileRecorder, float[] signal)
        {
            short[] wavAudio = new short[signal.Length];
            for (int i = 0; i < signal.Length; i++)
            {
                // Values are clamped to the 16-bit range before the cast, and the cast drops any
                // fractional part toward zero.
                wavAudio[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, (signal[i])));
            }
            fileRecorder.addAudioData(wavAudio);
        }

        /// <summary>
        /// DataContractSerializer writes XML despite the method name. With append false the file is
        /// created or truncated, so each call replaces the previous contents.
        /// </summary>
        public static void WriteToBinaryFile<T>(string filePath, T objectToWrite, bool append = false)
        {
            using (System.IO.Stream stream = System.IO.File.Open(filePath, append ? System.IO.FileMode.Append : System.IO.FileMode.Create))
            {
                var serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(stream, objectToWrite);
            }
        }

        /// <summary>
        /// FileMode.Open throws if the file does not exist, and T must match the type that was
        /// written for ReadObject to succeed.
        /// </summary>
        public static T ReadFromBinaryFile<T>(string filePath)
        {
            using (System.IO.Stream stream = System.IO.File.Open(filePath, System.IO.FileMode.Open))
            {
                var serializer = new DataContractSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
