/*
 * Holds one in-app practice session. Interruptions are opened by interrupt and closed by resume,
 * and each scored play-through added with addIpmResult is kept twice: as the detailed PsIpmResult
 * in IpmEntries and as a plain IpmResult in IpmResults. The JsonIgnore members stay on the device,
 * and toServerPractice builds the plain Practice for upload, rebuilding its results from
 * IpmEntries. PsIpmResult turns hit ratio, rhythm and intonation into one overall score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.PracticeSessions
{
    public class PlaybackEntry
    {
        public PlaybackEntry(DateTime start, float bpm)
        {
            Bpm = bpm;
        }

        public float Bpm { get; private set; }

        public override string ToString()
        {
            return string.Format("[PlaybackEntry: Bpm={0}]", Bpm);
        }
    }

    public class PsIpmResult : IpmResult
    {
        public int OverallNotes { get; set; }

        // simple structure with all available data
        public PsIpmResult(DateTime start, float bpm)
        {
            // Truncates toward zero. Example: 92.7 bpm gives a Tempo of 92.
            Tempo = (uint)bpm;
        }

        public override string ToString()
        {
            return string.Format("[FeedbackEntry: HitNotes={0}, OverallNotes={1}, RhythmQuality={2}, IntonationQuality={3}, Bpm={4}]", 
                NotesHit, OverallNotes, TimingAccuracy, PitchAccuracy, Tempo);
        }

        public IpmResult toIpmResult()
        {
            // Total keeps the larger of any value already set and the computed overall score.
            return new IpmResult() { Id = Id, Total = Math.Max(Total, (uint)getOverallScore()), NotesPlayed = NotesPlayed, NotesHit = NotesHit, Tempo = Tempo, PitchAccuracy = PitchAccuracy, TimingAccuracy = TimingAccuracy };
        }

        public void setFeedbackResult(DateTime end, int hitNotes, int overallNotes, float rhythmQuality, float intonationQuality)
        {
            NotesHit = (uint)hitNotes;
            OverallNotes = overallNotes;
            TimingAccuracy = rhythmQuality;
            PitchAccuracy = intonationQuality;
        }

        public float getNotesQuality()
        {
            float notesQuality = NotesHit;
            return notesQuality;
        }

        public int getOverallScore()
        {
            // Hit percentage, at least 1, times the rhythm and intonation percentages, each
            // divided by 100, then rounded. Example: 40 of 50 hits gives 80, accuracies 0.9 and
            // 0.8 give 97 and 86, and 80 * 97 / 100 * 86 / 100 = 66.7, which rounds to 67.
            int overallScore = (int)Math.Round((double)Math.Max(1.0f, (100.0f * NotesHit) / OverallNotes) * getRhythmPercent() / 100 * getIntonationPercent() / 100);
            return overallScore;
        }

        public int getIntonationPercent()
        {
            // Scales the accuracy by 108.5 and caps the result at 100, so any accuracy from about
            // 0.922 upward scores full marks.
            return (int)Math.Min(100, PitchAccuracy * 108.5);
        }

        public int getRhythmPercent()
        {
            return (int)Math.Min(100, TimingAccuracy * 108.5);
        }
    }

    public class PsPractice : Practice
    {
        /// <summary>
        /// The interruption started most recently; resume needs interrupt to have been called
        /// first, or it throws on null.
        /// </summary>
        [JsonIgnore]
        private Interruption currentInterruption;

        /// <summary>
        /// A new session starts now in UTC and creates all lists, both local and uploaded.
        /// </summary>
        public PsPractice(SolnoLor.Common.DataObjects.LibrarySheet piece = null)
        {
            PlaybackEntries = new List<PlaybackEntry>();
            RecordEntries = new List<RecordEntry>();
            IpmEntries = new List<PsIpmResult>();
            IpmResults = new List<IpmResult>();
            Start = DateTime.UtcNow;
            Piece = piece;
            MusicPiece = (piece != null) ? piece.MusicPiece : null;
            Interruptions = new List<Interruption>();
        }

        /// <summary>
        /// Copies the uploaded fields of a server Practice. The local-only lists are not created,
        /// so they are null for a session built this way.
        /// </summary>
        public PsPractice(Practice practice)
        {
            Id = practice.Id;
            CustomTitle = practice.CustomTitle;
            MusicPiece = practice.MusicPiece;
            Interruptions = practice.Interruptions;
            IpmResults = practice.IpmResults;
            Start = practice.Start;
            End = practice.End;
        }

        /// <summary>
        /// Copies only the piece and title; no lists are created and Start is not set.
        /// </summary>
        public PsPractice(PsPractice practice)
        {
            Piece = practice.Piece;
            MusicPiece = practice.MusicPiece;
            CustomTitle = practice.CustomTitle;
        }

        public override string ToString()
        {
            return string.Format("[SessionEntry: {3}\n   PlaybackEntries=[{0}]\n   RecordEntries=[{1}]\n   FeedbackEntries=[{2}]]", string.Join(";", PlaybackEntries ?? new List<PlaybackEntry>()), string.Join(";", RecordEntries ?? new List<RecordEntry>()), string.Join(";", IpmEntries ?? new List<PsIpmResult>()), base.ToString());
        }

        // not uploaded, not downloaded
        [JsonIgnore]
        public List<PlaybackEntry> PlaybackEntries { get; private set; }

        // not uploaded, not downloaded
        [JsonIgnore]
        public List<RecordEntry> RecordEntries { get; private set; }

        // not uploaded, not downloaded
        [JsonIgnore]
        public List<PsIpmResult> IpmEntries { get; private set; }

        // not uploaded, not downloaded
        [JsonIgnore]
        public LibrarySheet Piece { get; set; }

        /// <summary>
        /// Calls resume whenever an interruption has been started, then sets End in UTC.
        /// </summary>
        public void finish()
        {
            if (currentInterruption != null)
            {
                resume();
            }
            End = DateTime.UtcNow;
        }

        public void interrupt(string reason = null)
        {
            currentInterruption = new Interruption();
            currentInterruption.Start = DateTime.UtcNow;
            if (reason != null)
            {
                currentInterruption.Notes = reason;
            }
        }

        /// <summary>
        /// Stamps the end time, optionally replaces the notes, and adds the interruption to
        /// Interruptions.
        /// </summary>
        public void resume(string interruptionReason = null)
        {
            currentInterruption.End = DateTime.UtcNow;
            if (interruptionReason != null)
            {
                currentInterruption.Notes = interruptionReason;
            }
            Interruptions.Add(currentInterruption);
            currentInterruption = null;
        }

        public void addIpmResult(PsIpmResult ipmResult)
        {
            IpmEntries.Add(ipmResult);
            // Both lists are added to together so IpmEntries and IpmResults stay the same length
            // and order.
            IpmResults.Add(ipmResult.toIpmResult());
        }

        public int getTotalIpmPoints()
        {
            // Adds up the Total values as uint and casts the sum to int.
            return (int)IpmResults.Sum(result => result.Total);
        }

        public void resetIpmResults()
        {
            // Both lists are replaced together, keeping them in step.
            IpmEntries = new List<PsIpmResult>();
            IpmResults = new List<IpmResult>();
        }

        public static Practice toServerPractice(PsPractice psPractice)
        {
            List<IpmResult> feedbackResults = new List<IpmResult>();
            if (psPractice.IpmEntries == null)
            {
                feedbackResults.AddRange(psPractice.IpmResults);
            }
            else
            {
                foreach (PsIpmResult ipmResult in psPractice.IpmEntries)
                {
                    feedbackResults.Add(ipmResult.toIpmResult());
                }
            }

            // The new Practice shares the session's Interruptions list instead of copying it, so
            // later changes show up in both.
            Practice serverPractice = new Practice() { Id = psPractice.Id, CustomTitle = psPractice.CustomTitle, MusicPiece = psPractice.MusicPiece, Interruptions = psPractice.Interruptions, IpmResults = feedbackResults, Start = psPractice.Start, End = psPractice.End };
            return serverPractice;
        }

        public string durationString(bool doubleDigitSeconds = false)
        {
            // Works from Start and End, so the result for an unfinished session depends on how
            // SessionManager handles an End that has not been set.
            return SessionManager.durationString(Start, End, doubleDigitSeconds);
        }
    }
}
