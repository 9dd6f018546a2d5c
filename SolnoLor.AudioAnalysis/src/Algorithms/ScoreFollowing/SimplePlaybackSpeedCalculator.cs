/*
 * Estimates the player's tempo from where audio onsets land in the score. Each updatePositions
 * pass picks at most one new matching persistent tone per confirmed expected tone. It averages
 * their start times and pairs that average with the score position of the pass, then stores the
 * pair in a ring buffer. A linear fit over the buffered pairs scales the current BPM. The result
 * goes to a controller, and the controller's output comes back through outputChanged, which is
 * what actually sets the BPM and extends the speed history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Algorithms;
using SolnoLor.Common.Algorithms.Controller;
using SolnoLor.Common.Statistics.Filter;
using SolnoLor.AudioAnalysis.DataObjects;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing
{
    /// <summary>
    /// BPM prediciton is not told by the processing class, but instead by the users playback positions
    /// </summary>
    public class SimplePlaybackSpeedCalculator : AbstractPlaybackSpeedCalculator, IControllerOutputListener
    {
        /// <summary>
        /// Keys are audio times in milliseconds and values are score positions as real values; the
        /// capacity comes from the constructor argument.
        /// </summary>
        readonly RingBuffer<KeyValuePair<double, double>> buffer;
        readonly AbstractNumberController controller;
        readonly RunningMaximaSupressingMeanFilter meanFilter;
        readonly LinearRegressionCalculator offsetFinder = new LinearRegressionCalculator();

        /// <summary>
        /// These remember the tones already counted, so a tone that shows up again in a later pass
        /// is not used twice.
        /// </summary>
        readonly RingBuffer<PersistentTone> usedPersistentTones = new RingBuffer<PersistentTone>(100);
        readonly RingBuffer<ExpectedTone> confirmedExpectedTones = new RingBuffer<ExpectedTone>(100);

        List<ExpectedTone> lastConfirmedExpectedTonesList = new List<ExpectedTone>();


        public SimplePlaybackSpeedCalculator(PlaybackSettings sheetPlaybackSettings, uint maxNumberOfTonesForPositionUpdate) : base(sheetPlaybackSettings)
        {
            buffer = new RingBuffer<KeyValuePair<double, double>>(maxNumberOfTonesForPositionUpdate);
            playbackSettings.BeatsPerMinute = sheetPlaybackSettings.BeatsPerMinute;
            playbackSettings.Rhythm = sheetPlaybackSettings.Rhythm;
            meanFilter = new RunningMaximaSupressingMeanFilter(5, 1);
            meanFilter.addNewValue(sheetPlaybackSettings.BeatsPerMinute);
            // The controller receives this instance as its listener, so its output arrives in
            // outputChanged.
            controller = new PTnController(this, 30, 200, 4);
            controller.setDirectly(PlaybackSettings.BeatsPerMinute);
        }

        /// <summary>
        /// The replay passes true, which skips the frequency and time-order filters, so earlier
        /// confirmations are accepted before the state becomes Started.
        /// </summary>
        public override void start(List<List<ExpectedTone>> confirmedExpectedTonesList)
        {
            controller.setDirectly(PlaybackSettings.BeatsPerMinute);
            foreach (var item in confirmedExpectedTonesList) updatePositions(item, true);
            State = PlaybackSettingsState.Started;
        }

        public override void stop()
        {
            State = PlaybackSettingsState.Stopped;
            reset();
        }

        /// <summary>
        /// Only collected data is cleared; the current BPM, the controller and
        /// lastAudioToSheetMatch keep their values.
        /// </summary>
        public override void reset()
        {
            lastConfirmedExpectedTonesList.Clear();
            playbackSpeedHistory.Clear();
            buffer.Buffer.Clear();
            usedPersistentTones.Clear();
            confirmedExpectedTones.Clear();
            meanFilter.reset();
        }

        /// <summary>
        /// Every controller output, whether set directly or reached through an expected value,
        /// becomes the current BPM and is appended to the history.
        /// </summary>
        public void outputChanged(bool directlySet, double currentValue, double expectedValue)
        {
            playbackSettings.BeatsPerMinute = (float)currentValue;
            playbackSpeedHistory.Add((float)currentValue);
        }

        public override void updatePositions(List<ExpectedTone> confirmedExpectedTonesList)
        {
            updatePositions(confirmedExpectedTonesList, false);
        }

        private void updatePositions(List<ExpectedTone> confirmedExpectedTonesList, bool calledFromStartMethod)
        {
            if (confirmedExpectedTonesList.Count == 0) return;

            double startTimeCenter = 0; 

            // The score position of the pass comes from the first tone only, while the audio time
            // is averaged over all the tones used.
            confirmedPosition = confirmedExpectedTonesList[0].MusicTimestamp;

            var usedPersistentTonesInThisStep = 0;

            foreach (ExpectedTone et in confirmedExpectedTonesList)
            {
                for (int i = 0; i < et.MatchingPersistentTones.Count; i++)
                {
                    // A tone is accepted only if neither it nor the expected tone was used before.
                    // Outside start it must also not repeat an earlier onset of a frequency from
                    // the last pass, and it must start after the last buffered match.
                    if (!usedPersistentTones.Contains(et.MatchingPersistentTones[i])
                        && !confirmedExpectedTones.Contains(et)
                        && (calledFromStartMethod || !compareFrequencyWithLastConfirmedExpectedTones(et, et.MatchingPersistentTones[i]))
                        && (calledFromStartMethod || et.MatchingPersistentTones[i].AlternativeStartTimeMs > lastAudioToSheetMatch.Key))
                    {
                        usedPersistentTonesInThisStep++;
                        startTimeCenter += et.MatchingPersistentTones[i].AlternativeStartTimeMs;
                        usedPersistentTones.Add(et.MatchingPersistentTones[i]);
                        confirmedExpectedTones.Add(et);
                        // The break limits each expected tone to its first acceptable persistent
                        // tone.
                        break;
                    }
                }
            }

            if (usedPersistentTonesInThisStep == 0) return;
            lastConfirmedExpectedTonesList = confirmedExpectedTonesList; // Only for the next pass, so that the currentList includes only tones of the last pass
            // Start times of 1000 and 1020 ms give a centre of 1010 ms.
            startTimeCenter /= usedPersistentTonesInThisStep;
            lastAudioToSheetMatch = new KeyValuePair<double, double>(startTimeCenter, (double)confirmedPosition.RealValue);
            buffer.Add(lastAudioToSheetMatch);

            if (buffer.Count == 1) // Storing the second addtional data pair, in case the user doesnt play the second note right after a certain time
            {
                // At 120 BPM a beat lasts 500 ms, so a match at 1010 ms adds a pair at 1510 ms one
                // beat further on; a fit over these two pairs alone has slope 1 and leaves the
                // tempo unchanged.
                KeyValuePair<double, double> p = new KeyValuePair<double, double>(startTimeCenter + playbackSettings.BeatLengthInMilliseconds, confirmedPosition.RealValue + playbackSettings.BeatRealValue);
                buffer.Add(p);
            }


            canPredict = buffer.Count >= 2;
            if (canPredict) updateBeatsPerMinute();
        }

        private bool compareFrequencyWithLastConfirmedExpectedTones(ExpectedTone expectedTone, PersistentTone persistentTone)
        {
            // Returns true when a last-pass tone has the same frequency within 0.0001 and the
            // persistent tone began before the last buffered match, marking it as an old onset.
            if (lastConfirmedExpectedTonesList == null)
                return false;
            else
            { 
                if (lastConfirmedExpectedTonesList != null)
                {
                    foreach (ExpectedTone item in lastConfirmedExpectedTonesList)
                        if (Math.Abs(item.Frequency - expectedTone.Frequency) < 0.0001f && persistentTone.AlternativeStartTimeMs < lastAudioToSheetMatch.Key)
                            return true;
                }
                return false;
            }
        }


        /// <summary>
        /// + Converts the buffered score positions into durations relative to the first buffered pair
        /// + Fits a linear regression through the buffered audio times and these durations
        /// + Scales the current tempo by the regression slope and passes it to the controller
        /// Returns the regression slope, which is a metric for the playback speed
        /// </summary>
        /// <returns></returns>
        private float updateBeatsPerMinute()
        {
            double firstTime = buffer[0].Key;
            double firstPosition = buffer[0].Value;

            List<SolnoLor.Common.DataObjects.PointF_2D> input = new List<SolnoLor.Common.DataObjects.PointF_2D>();
            foreach (var item in buffer.Buffer)
                input.Add(new SolnoLor.Common.DataObjects.PointF_2D((float)(item.Key - firstTime), (float)playbackSettings.getDurationInMilliseconds(item.Value - firstPosition)));

            float regressionSlope = offsetFinder.calculateLinearFit(input).X;

            // If two beats, which take 1000 ms at 120 BPM, were played in 800 ms of audio, the
            // slope is 1.25 and the new tempo is 150 BPM.
            float newBeatsPerMinute = playbackSettings.BeatsPerMinute * regressionSlope;
            // Tempos outside 15 to 300 BPM are dropped without touching the filter or the
            // controller, but the slope is still returned.
            if (newBeatsPerMinute < 15f || newBeatsPerMinute > 300f) return regressionSlope;

            meanFilter.addNewValue(newBeatsPerMinute);
            controller.setExpectedValue(newBeatsPerMinute);

            return regressionSlope;
        }

    }
}
