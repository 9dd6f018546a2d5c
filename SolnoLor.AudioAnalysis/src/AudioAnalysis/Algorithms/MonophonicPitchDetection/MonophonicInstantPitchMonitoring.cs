/*
 * Matches a stream of timed pitch readings against a list of expected notes and reports, for each
 * expected note, the detected note that fits it best, or null. Readings collect in a time-sorted
 * timeline. Once a reading arrives DetectedNoteAssessmentIntervalSeconds past the end of the first
 * remaining expected note, the timeline from lastAllowedTimestamp on is rebuilt into candidate
 * notes. The rebuild filters by amplitude, splits at gaps and pitch jumps, then splits at
 * amplitude onsets; the candidates are stitched, scored and one is chosen. The chosen note's end
 * moves lastAllowedTimestamp forward, NoteCompletedListener receives each result, and IPMEnd
 * assesses the remaining expected notes when input ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AudioAnalysis.Algorithms.MonophonicPitchDetection
{
    public class MonophonicInstantPitchMonitoring
    {

        /// <summary>
        /// Pitch tolerance for continuing a note and the scoring band for full pitch credit, in the
        /// same units as the reading and expected pitches.
        /// </summary>
        public float PitchCorridorArea = 1.5f;
        /// <summary>
        /// Wider tolerance at the start of a chunk, the largest pitch difference stitching accepts,
        /// and the difference at which the pitch score reaches 0.
        /// </summary>
        public float ExpandedPitchCorridorArea = 6f;
        /// <summary>
        /// Length of a chunk's start over which the tolerance narrows from the expanded value to
        /// the normal value.
        /// </summary>
        public float ExpandedPitchCorridorBeginTimeSeconds = 0.2f;
        /// <summary>
        /// Gaps longer than this split the readings; it is also the largest gap stitching bridges
        /// and the margin within which a chunk's begin snaps to the cutoff.
        /// </summary>
        public float PitchOnsetGapMaxSeconds = 0.175f;
        /// <summary>
        /// A stitch needs at least one of the two notes to be no longer than this.
        /// </summary>
        public float NoteStitchThresholdMaxSeconds = 0.1f;
        /// <summary>
        /// Delay after an expected note's end before it is assessed; it also bounds where
        /// candidates may begin and scales the begin score.
        /// </summary>
        public float DetectedNoteAssessmentIntervalSeconds = 1.6f;
        /// <summary>
        /// Readings below this fraction of the reference amplitude in onsetProcessing are
        /// discarded.
        /// </summary>
        public float AmplitudeFloor = 0.225f;

        protected float earliestAllowedTimestamp = 0f;
        /// <summary>
        /// Cutoff in seconds: readings before it are not rebuilt into notes. It starts below zero
        /// and moves to 10 ms past each matched note's end.
        /// </summary>
        protected float lastAllowedTimestamp = -0.2f;

        /// <summary>
        /// Sorted amplitude-onset times at which notes are split; seeded with 0, and entries before
        /// a trim timestamp are dropped.
        /// </summary>
        protected List<float> signalRiseTimestampCache = new List<float>() { 0 };
        /// <summary>
        /// Readings ordered by InputDataTimeComparer; the shown code only adds to this set.
        /// </summary>
        protected SortedSet<InputData> inputTimeline = new SortedSet<InputData>(new InputDataTimeComparer());
        /// <summary>
        /// Candidate notes of the current pass, re-sorted with DetectedNoteTimeComparer after each
        /// change.
        /// </summary>
        protected List<DetectedNote> potentialDetectedNotes = new List<DetectedNote>();

        /// <summary>
        /// Expected notes still to be assessed; the first entry sets the next assessment time, and
        /// noteFinished removes each assessed note.
        /// </summary>
        protected List<MonophonicTimedPitch> groundTruth;

        /// <summary>
        /// Called once per assessed expected note with that note and its match, or null when none
        /// was chosen.
        /// </summary>
        public GroundTruthNoteEvaluated NoteCompletedListener;

        public MonophonicInstantPitchMonitoring(IList<MonophonicTimedPitch> groundTruth)
        {
            // The list is copied, so removing assessed notes leaves the caller's list unchanged.
            this.groundTruth = new List<MonophonicTimedPitch>(groundTruth);
        }

        /// <summary>
        /// Adds a reading, with a null pitch when none was detected. It assesses at most one
        /// expected note per call, the first, once the reading's time reaches that note's end plus
        /// the assessment interval.
        /// </summary>
        public void process(float timeStamp, float? pitch, float amplitude)
        {
            this.inputTimeline.Add(new InputData(timeStamp, pitch, amplitude));
            if (this.groundTruth.Count == 0) return;
            var endTimestampForProcessing = this.groundTruth[0].End + DetectedNoteAssessmentIntervalSeconds;
            if (timeStamp >= endTimestampForProcessing)
            {
                processBeforeTimestamp(endTimestampForProcessing);
                finishGroundTruthNote(this.groundTruth[0]);
            }
        }

        /// <summary>
        /// Readings from lastAllowedTimestamp through timeStamp become candidate notes, and notes
        /// are split at onsets only after they are built. The final trim resets the begin of notes
        /// starting exactly at the cutoff to their first reading.
        /// </summary>
        protected void processBeforeTimestamp(float timeStamp)
        {
            // The whole timeline from the cutoff on is rebuilt into notes each time, so the notes
            // of the previous pass are dropped first.
            this.potentialDetectedNotes.Clear();
            var fullList = this.inputTimeline.Where(input => (input.Timestamp >= this.lastAllowedTimestamp)
                && (input.Timestamp <= timeStamp)).OrderBy(input => input.Timestamp).ToList();
            this.onsetProcessing(fullList, this.lastAllowedTimestamp);
            foreach (var timestampEarly in this.signalRiseTimestampCache)
            {
                this.splitExistingNotesOnNewAmplitudeOnset(timestampEarly);
            }
            this.removePotentialValuesBeforeTimestampMs(this.lastAllowedTimestamp);
        }

        protected List<DetectedNote> stitchDetectedNotes(IEnumerable<DetectedNote> notesToProcess)
        {
            if (notesToProcess.Count() < 1)
                return new List<DetectedNote>();

            var result = new List<DetectedNote>(notesToProcess);
            // Walks adjacent pairs from the end. A merged note replaces the pair at the earlier
            // index, so it is compared again with its predecessor and a chain of short fragments
            // can collapse into one note.
            for (int i = result.Count - 1; i > 0; i--)
            {
                var prevIndex = i - 1;
                var prev = result[prevIndex];
                var current = result[i];
                // A note whose MedianPitch is not above -1 is never merged into its predecessor,
                // and the gap from the previous end must be at most PitchOnsetGapMaxSeconds.
                if (current.MedianPitch > -1 && (current.Begin - prev.End <= this.PitchOnsetGapMaxSeconds))
                {
                    var deltaPitch = Math.Abs(current.MedianPitch - prev.MedianPitch);

                    // Only short fragments join: one of the two must last at most
                    // NoteStitchThresholdMaxSeconds, and their median pitches must differ by less
                    // than ExpandedPitchCorridorArea. E.g. a 0.08 s note at pitch 60 followed 0.05
                    // s later by a 0.5 s note at 62 merges.
                    if ((prev.End - prev.Begin <= NoteStitchThresholdMaxSeconds || current.End - current.Begin <= NoteStitchThresholdMaxSeconds) &&
                        deltaPitch < this.ExpandedPitchCorridorArea)
                    {
                        // Merge
                        var merged = new DetectedNote(prev.Begin);
                        // The merged note starts at prev.Begin and holds the readings of both
                        // timelines.
                        merged.NoteTimeline = new SortedSet<InputData>(current.NoteTimeline, new InputDataTimeComparer());
                        foreach (var note in prev.NoteTimeline)
                        {
                            merged.NoteTimeline.Add(note);
                        }
                        result[i] = merged;
                        result.RemoveAt(prevIndex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the highest-scoring candidate for gtNote. It skips candidates that begin outside
        /// the search area and candidates that score higher for another expected note starting
        /// between gtNote's end and 1.6 s after its start.
        /// </summary>
        protected (DetectedNoteScoreData bestDetectedNoteScore, DetectedNote match) findBestCandidate(List<DetectedNote> candidates, MonophonicTimedPitch gtNote)
        {
            DetectedNoteScoreData bestDetectedNoteScore = default(DetectedNoteScoreData);
            DetectedNote match = null;
            var gtNotesNearby = groundTruth
                .Where(predicate => predicate.Start <= gtNote.Start + DetectedNoteAssessmentIntervalSeconds && predicate.Start >= gtNote.End)
                .ToList();
            foreach (var potentialMatch in candidates)
            {
                // A candidate must begin after Start − 1.6 s and before the later of Start + 1.6 s
                // and End − 1.6 s; e.g. for a note from 2.0 s to 6.0 s, begins in (0.4, 4.4) are
                // accepted.
                var searchAreaStart = Math.Max(gtNote.Start + DetectedNoteAssessmentIntervalSeconds, gtNote.End - DetectedNoteAssessmentIntervalSeconds);
                if (potentialMatch.Begin <= gtNote.Start - DetectedNoteAssessmentIntervalSeconds ||
                    potentialMatch.Begin >= searchAreaStart)
                    continue;
                var score = detectedNoteScoring(potentialMatch, gtNote);
                bool skip = false;
                foreach (var gtNearby in gtNotesNearby)
                {
                    if (gtNearby.Equals(gtNote))
                        continue;
                    if (detectedNoteScoring(potentialMatch, gtNearby).TotalScore > score.TotalScore)
                    {
                        skip = true;
                        break;
                    }
                }
                if (!skip)
                {
                    // The comparison is strict, so among equal scores the earlier candidate wins,
                    // and a candidate must beat the default's TotalScore to become a match.
                    if (score.TotalScore > bestDetectedNoteScore.TotalScore)
                    {
                        bestDetectedNoteScore = score;
                        match = potentialMatch;
                    }
                }
            }
            return (bestDetectedNoteScore, match);
        }

        protected void finishGroundTruthNote(MonophonicTimedPitch gtNote)
        {
            // Candidates must begin at or after the cutoff and end by gtNote.End + 1.6 s; they are
            // stitched before scoring.
            var noteCandidates = this.potentialDetectedNotes
                .Where(predicate => predicate.Begin >= this.lastAllowedTimestamp && predicate.End <= gtNote.End + DetectedNoteAssessmentIntervalSeconds)
                .ToList();

            noteCandidates = this.stitchDetectedNotes(noteCandidates);


            // Noten auswählen
            DetectedNoteScoreData bestDetectedNoteScore = default(DetectedNoteScoreData);
            DetectedNote match = null;
            (bestDetectedNoteScore, match) = this.findBestCandidate(noteCandidates, gtNote);
            if (match != null)
            {
                // Later passes take readings only from 10 ms after the matched note's end.
                this.lastAllowedTimestamp = match.End + 0.01f;
            }
            this.noteFinished(gtNote, match);
        }

        /// <summary>
        /// Registers an amplitude onset; the next processBeforeTimestamp splits any note spanning
        /// it.
        /// </summary>
        public void processAmplitudeOnset(float timestamp)
        {
            this.signalRiseTimestampCache.Add(timestamp);
            this.signalRiseTimestampCache.Sort();
        }

        /// <summary>
        /// For each note strictly spanning timeStamp, readings at or after it form a new note
        /// beginning at timeStamp, and readings at or before it stay in the old note. A reading
        /// exactly at timeStamp therefore ends up in both, and each part is kept only if it has
        /// more than one reading.
        /// </summary>
        protected void splitExistingNotesOnNewAmplitudeOnset(float timeStamp)
        {
            DetectedNote[] notesNeedSplitting = this.potentialDetectedNotes.Where(predicate => predicate.Begin < timeStamp && predicate.End > timeStamp).ToArray();

            foreach (DetectedNote note in notesNeedSplitting)
            {
                this.potentialDetectedNotes.Remove(note);

                var noteRemove = new SortedSet<InputData>(note.NoteTimeline.Where(match => match.Timestamp >= timeStamp), new InputDataTimeComparer());
                if (noteRemove.Count > 1)
                {
                    var newNote = new DetectedNote(timeStamp);
                    newNote.NoteTimeline = noteRemove;
                    this.potentialDetectedNotes.Add(newNote);
                }
                note.NoteTimeline.RemoveWhere(match => match.Timestamp > timeStamp);
                if (note.NoteTimeline.Count > 1)
                {
                    this.potentialDetectedNotes.Add(note);
                }
            }
            this.potentialDetectedNotes.Sort(new DetectedNoteTimeComparer());

        }

        /// <summary>
        /// Trims notes that span timestamp (Begin ≤ timestamp ≤ End). A note beginning exactly
        /// there has its begin moved to its first reading, and one reaching past it loses its
        /// readings at or before timestamp. A note is re-added only if it does not end exactly at
        /// timestamp and has more than two readings, and notes wholly before timestamp are not
        /// touched.
        /// </summary>
        protected void removePotentialValuesBeforeTimestampMs(float timestamp)
        {
            foreach (var inputNote in this.potentialDetectedNotes.Where(predicate => predicate.Begin <= timestamp && predicate.End >= timestamp).ToArray())
            {
                this.potentialDetectedNotes.Remove(inputNote);

                if (inputNote.Begin == timestamp)
                {
                    inputNote.Begin = inputNote.NoteTimeline.First().Timestamp;
                }
                else if (inputNote.End > timestamp)
                {
                    inputNote.NoteTimeline = new SortedSet<InputData>(inputNote.NoteTimeline.Where(match => match.Timestamp > timestamp), new InputDataTimeComparer());
                    inputNote.Begin = inputNote.NoteTimeline.First().Timestamp;
                }

                if (inputNote.End != timestamp && inputNote.NoteTimeline.Count > 2)
                {
                    potentialDetectedNotes.Add(inputNote);
                }
            }
            // Onset times before timestamp are discarded as well.
            this.signalRiseTimestampCache.RemoveAll(match => match < timestamp);
            this.potentialDetectedNotes.Sort(new DetectedNoteTimeComparer());
        }

        /// <summary>
        /// Builds candidate notes from the pass's readings, chunked by gaps and pitch jumps; begin
        /// is the pass's cutoff time.
        /// </summary>
        protected void onsetProcessing(List<InputData> fullList, float begin)
        {
            if (fullList == null || fullList.Count <= 0)
                return;

            // Amplitude cutoff
            fullList.Sort(new InputDataAmplitudeComparer());
            var minAmplitudeThreshold = 0f;

            if (fullList.Count > 0)
            {
                // The reference is the reading at position floor(0.8 × count) in amplitude order.
                // E.g. with 10 readings it is the one at index 8, and readings below 0.225 times
                // its amplitude are dropped.
                minAmplitudeThreshold = fullList[(int)Math.Floor(fullList.Count * 0.8)].Amplitude * AmplitudeFloor;
            }
            fullList.RemoveAll(testInput => testInput.Amplitude < minAmplitudeThreshold);
            fullList.Sort(new InputDataTimeComparer());

            // Split into smaller chunks on pitch detection gap
            var fullListSplitted = new List<List<InputData>>();
            // Scans backwards and cuts off the tail after each gap longer than
            // PitchOnsetGapMaxSeconds, so chunks are collected latest first and the remaining head
            // is added last.
            for (int i = fullList.Count - 2; i > -1; i--)
            {
                var next = i + 1;
                var current = fullList[i];
                if (fullList[next].Timestamp - current.Timestamp > this.PitchOnsetGapMaxSeconds)
                {
                    fullListSplitted.Add(fullList.GetRange(next, fullList.Count - next));
                    fullList.RemoveRange(next, fullList.Count - next);
                }
            }
            fullListSplitted.Add(fullList);

            // Split chunks further
            var fullListChunkedMore = new List<List<InputData>>();
            foreach (var inputs in fullListSplitted)
            {
                var chunk = new List<InputData>();
                // Only pitched readings drive the pitch split; a chunk with none produces no note.
                var iterators = inputs.Where(testInput => testInput.Pitch != null).ToList();
                if (iterators.Count == 0)
                {
                    continue;
                }

                var beginTimestamp = iterators[0].Timestamp;
                var endTimestamp = iterators[iterators.Count - 1].Timestamp;


                InputData input = iterators[iterators.Count - 1];
                float medianPitch = (float)input.Pitch;
                var medianPitchSum = 0f;
                var medianPitchCountSum = 0f;

                // Walks pitched readings backwards against a running mean. The mean starts as the
                // last reading's pitch; after each step it is the mean of the pitches this loop
                // has added since the last split.
                for (int i = iterators.Count - 2; i >= 0; i--)
                {
                    input = iterators[i];
                    var pitch = (float)input.Pitch;

                    // Check current pitch to current avg. of median
                    var expandPitchCorridorArea = this.PitchCorridorArea;
                    // Within 0.2 s of the chunk's first pitched reading the tolerance falls
                    // linearly from ExpandedPitchCorridorArea to PitchCorridorArea; e.g. 0.1 s in
                    // it is (6 − 1.5) × 0.5 + 1.5 = 3.75.
                    if (input.Timestamp <= beginTimestamp + this.ExpandedPitchCorridorBeginTimeSeconds)
                    {
                        expandPitchCorridorArea = (this.ExpandedPitchCorridorArea - this.PitchCorridorArea) * ((1 - (input.Timestamp - beginTimestamp) / this.ExpandedPitchCorridorBeginTimeSeconds)) + this.PitchCorridorArea;
                    }
                    // A jump cuts the chunk at the later pitched reading's position in the full
                    // chunk, taking any unpitched readings after it, and restarts the mean from
                    // the current pitch.
                    if (Math.Abs(pitch - medianPitch) > expandPitchCorridorArea)
                    {
                        // new note!
                        var pos = inputs.IndexOf(iterators[i + 1]);
                        fullListChunkedMore.Add(inputs.GetRange(pos, inputs.Count - pos));
                        inputs.RemoveRange(pos, inputs.Count - pos);
                        medianPitchCountSum = 0f;
                        medianPitchSum = 0f;
                        medianPitch = 0f;
                    }
                    medianPitchSum += input.Pitch.Value;
                    medianPitchCountSum = medianPitchCountSum + 1;
                    medianPitch = medianPitchSum / medianPitchCountSum;
                }
                fullListChunkedMore.Add(inputs);
            }

            // Create detected notes
            foreach (var inputs in fullListChunkedMore)
            {
                if (inputs.Count == 0)
                    continue;

                var inputTimelineFirst = inputs.First();
                DetectedNote inputNote;
                // A chunk starting within PitchOnsetGapMaxSeconds of the cutoff gets the cutoff as
                // its begin.
                if (inputTimelineFirst.Timestamp <= begin + this.PitchOnsetGapMaxSeconds)
                {
                    inputNote = new DetectedNote(begin);
                }
                else
                {
                    inputNote = new DetectedNote(inputTimelineFirst.Timestamp);
                }
                foreach (var input in inputs)
                {
                    inputNote.NoteTimeline.Add(input);
                }
                potentialDetectedNotes.Add(inputNote);
            }
            potentialDetectedNotes.Sort(new DetectedNoteTimeComparer());
        }

        /// <summary>
        /// Flushes at the end of input and needs at least one reading, since Last() throws on an
        /// empty set. An onset 1.6 s after the last reading splits notes there. Each remaining
        /// expected note is then assessed in order, each pass reaching 1.6 s past that note's end.
        /// </summary>
        public void IPMEnd()
        {
            var endTimestampForProcessing = this.inputTimeline.Last().Timestamp + this.DetectedNoteAssessmentIntervalSeconds;
            this.processAmplitudeOnset(endTimestampForProcessing);
            if (this.groundTruth.Count > 0)
            {
                var groundTruthCopy = new List<MonophonicTimedPitch>(this.groundTruth);
                foreach (var gtNote in groundTruthCopy)
                {
                    endTimestampForProcessing = this.groundTruth[0].End + this.DetectedNoteAssessmentIntervalSeconds;
                    this.processBeforeTimestamp(endTimestampForProcessing);

                    this.finishGroundTruthNote(gtNote);
                }
            }
        }



        /// <summary>
        /// Removes the assessed note. With a match, candidates ending at or before its end are
        /// dropped and those spanning its end are trimmed before the listener runs.
        /// </summary>
        protected void noteFinished(MonophonicTimedPitch completedNote, DetectedNote note)
        {
            this.groundTruth.Remove(completedNote);
            if (note != null)
            {
                potentialDetectedNotes.RemoveAll(match => match.End <= note.End);
                this.potentialDetectedNotes.Sort(new DetectedNoteTimeComparer());
                this.removePotentialValuesBeforeTimestampMs(note.End);
            }
            if (this.NoteCompletedListener != null)
            {
                this.NoteCompletedListener(completedNote, note);
            }
        }

        /// <summary>
        /// Find best quality detected note to groundTruth note
        /// </summary>
        protected DetectedNoteScoreData detectedNoteScoring(DetectedNote note, MonophonicTimedPitch groundTruth)
        {
            // Weighted sum of the pitch (0.15), length (0.3) and begin (0.55) scores.
            var result = 0f;
            var pitchDiffScoreUnweighted = 0f;

            // pitch
            if (note.MedianPitch != -1f)
            {
                var deltaFloat = Math.Abs(groundTruth.Pitch - note.MedianPitch); //[0..inf]
                // Full credit within PitchCorridorArea, falling linearly to 0 at
                // ExpandedPitchCorridorArea and negative beyond; e.g. a difference of 3.75 gives 1
                // − 2.25 / 4.5 = 0.5. A note with MedianPitch -1 gets no pitch score.
                pitchDiffScoreUnweighted = deltaFloat >= PitchCorridorArea ? 1 - (deltaFloat - PitchCorridorArea) / (ExpandedPitchCorridorArea - PitchCorridorArea) : 1f;
                result += pitchDiffScoreUnweighted * (0.15f);
            }

            float noteLengthScore = 0f;
            {
                var length = groundTruth.End - groundTruth.Start;
                var noteLength = note.End - note.Begin;

                var maxLength = Math.Max(length, noteLength);
                var minLength = Math.Min(length, noteLength);
                // Equals the shorter length over the longer; e.g. 0.5 s against 1.0 s gives 0.5.
                noteLengthScore = 1 - Math.Max(0, maxLength - minLength) / maxLength;
                result += noteLengthScore * 0.3f;
            }

            float beginScoreUnweighted = 1;
            {
                // Scores 1 for the same start, 0 at 1.6 s apart and negative beyond; e.g. 0.4 s
                // apart gives 0.75, so with full pitch credit and the length above the total is
                // 0.15 + 0.15 + 0.4125 = 0.7125.
                beginScoreUnweighted = (this.DetectedNoteAssessmentIntervalSeconds - Math.Abs(groundTruth.Start - note.Begin)) / DetectedNoteAssessmentIntervalSeconds;
                result += beginScoreUnweighted * 0.55f;
            }

            return new DetectedNoteScoreData() { PitchDiffScoreUnweighted = pitchDiffScoreUnweighted, LengthScoreUnweighted = noteLengthScore, BeginScoreUnweighted = beginScoreUnweighted, TotalScore = result };
        }
    }
}
