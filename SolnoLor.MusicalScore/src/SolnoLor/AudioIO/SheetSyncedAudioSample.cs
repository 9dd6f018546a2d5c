/*
 * Places an audio file on a sheet's timeline. readSample reads bpm and delay tags through an ATL
 * Track and builds the sample. It then finds the first sounding note, either in a named instrument
 * or in any staff, and sets the sample's start, unrolled end and length in sheet time from that
 * note, the lead-in delay and the timing source. Changing BPM later only rescales DurationMS from
 * the fixed native beat count. Slices register themselves on their sample and store their place as
 * a share of its length, so their millisecond position follows the current tempo.
 */
using System.Collections.Generic;

using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;

using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;

using System;
using System.IO;
using SolnoLor.Common.Strings;
using SolnoLor.Common.Logging;

using ATL;

namespace SolnoLor.AudioIO
{
    /// <summary>
    /// <c>SheetSyncedAudioSample</c>
    /// </summary>
    public class SheetSyncedAudioSample : ITimelineEntity, IEquatable<SheetSyncedAudioSample>
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SheetSyncedAudioSample"/> class. 
        /// </summary>
        internal SheetSyncedAudioSample(AbstractMusicSheet parentSheet, SampleFileData parentSampleData, Track metaTrack, string path, double startDelayInMs, double duration, float bpm)
        {
            // Timeline fields are left unset here; readSample fills them when it has a parent
            // sheet.
            this.ParentSheet = parentSheet;
            this.ParentSampleData = parentSampleData;
            this.TrackMeta = metaTrack;
            this.TimelineSlices = new List<SheetSyncedAudioSampleSlice>();
            this.FilePath = path;
            this.DelayUntilFirstNoteInMs = startDelayInMs;
            this.NativeBPM = bpm;
            this._bpm = bpm;
            this.NativeDurationInMs = duration;
            this.DurationMS = this.NativeDurationInMs;
            // Beat count of the recording at its native tempo: 120 BPM over 30000 ms gives 0.002 ×
            // 30000 = 60 beats.
            this._nativeTotalBeats = (NativeBPM / 60000f) * NativeDurationInMs;
        }


        /// <summary>
        /// Gets the parent <see cref="AbstractMusicSheet"/> attribute
        /// </summary>
        public AbstractMusicSheet ParentSheet { get; private set; }

        /// <summary>
        /// Gets the parent <see cref="SampleFileData"/> attribute
        /// </summary>
        public SampleFileData ParentSampleData { get; private set; }

        public Track TrackMeta { get; set; }

        public string FilePath { get; }

        /// <summary>
        /// Lead-in before the first note, already including the playback latency added by
        /// readSample.
        /// </summary>
        public double DelayUntilFirstNoteInMs { get; private set; }
        
        /// <summary>
        /// Gets or sets the start timestamp of the <c>SheetSyncedAudioSample</c> in <see cref="Fraction"/> format.
        /// </summary>
        public Fraction StartTimestamp { get; internal set;}
        /// <summary>
        /// Gets or sets the end timestamp of the <c>SheetSyncedAudioSample</c> in <see cref="Fraction"/> format.
        /// </summary>
        public Fraction EndTimestamp { get; internal set; }
        /// <summary>
        /// Set by readSample to StartTimestamp plus the duration in sheet time; Equals compares it.
        /// </summary>
        public Fraction EndTimestampUnrolled { get; internal set; }
        /// <summary>
        /// Difference of EndTimestampUnrolled and StartTimestamp; slices divide by it, so it must
        /// be set before any slice is built.
        /// </summary>
        public Fraction DurationInFraction { get; internal set; }
        public List<SheetSyncedAudioSampleSlice> TimelineSlices { get; set; }

        /// <summary>
        /// Gets the native BPM of the <c>SheetSyncedAudioSample</c>.
        /// </summary>
        public float NativeBPM { get; private set; }
        /// <summary>
        /// Gets the native duration of the sample in milliseconds
        /// </summary>
        public double NativeDurationInMs { get; private set; }
        double _nativeTotalBeats;
        protected float _bpm;
        /// <summary>
        /// Ignores zero, negative and unchanged values. A new tempo keeps the native beat count and
        /// rescales DurationMS: 60 beats at 150 BPM give 60 × 60000 / 150 = 24000 ms. Timestamps in
        /// sheet time are not touched.
        /// </summary>
        public float BPM
        {
            get => _bpm;
            set
            {
                if (value != _bpm && value > 0f)
                {
                    _bpm = value;
                    DurationMS = _nativeTotalBeats * 60000 / (value);
                }
            }
        }
        public double DurationMS { get; protected set; }

        /// <summary>
        /// Indicates whether the current object is equal to another
        /// </summary>
        public bool Equals(SheetSyncedAudioSample other)
        {
            // Two samples are equal when file path, parent sheet, start and unrolled end all
            // match.
            return other.FilePath == FilePath && other.ParentSheet.Equals(ParentSheet) && other.StartTimestamp.Equals(StartTimestamp) && other.EndTimestampUnrolled.Equals(EndTimestampUnrolled);
        }
    }

    /// <summary>
    /// <see cref="SheetSyncedAudioSampleSlice"/> represents a slice of the parent <see cref="SheetSyncedAudioSample"/>.
    /// The class inherits interfaces <see cref="ITimelineEntity"/> and <see cref="IEquatable{SheetSyncedAudioSampleSlice}"/>.
    /// </summary>
    /// 
    public class SheetSyncedAudioSampleSlice : ITimelineEntity, IEquatable<SheetSyncedAudioSampleSlice>
    {
        protected Fraction _startTimestampInSample;
        /// <summary>
        /// Offset within the sample as a share of its sheet-time length, taken once at
        /// construction.
        /// </summary>
        protected double _startTimestampPercentageOfSample;
        public Fraction StartTimestamp { get; private set; }
        public Fraction EndTimestamp {  get; private set; }
        public Fraction UnrolledTimestamp { get; private set; }
        /// <summary>
        /// Share times current DurationMS, so a BPM change moves it: 0.25 of 24000 ms is 6000 ms.
        /// </summary>
        public double SampleTimestampInMs { 
            get 
            {
                return ParentSample.DurationMS * _startTimestampPercentageOfSample;
            } 
            private set
            {
            }
        }
        public SheetSyncedAudioSample ParentSample { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SheetSyncedAudioSampleSlice"/> class.
        /// </summary>
		/// <param name="timestamp">Timestamp of the slice</param>
		/// <param name="parentSample">The parent <see cref="SheetSyncedAudioSample"/> of the slice</param>
		/// <param name="unrolledTimestamp">If supplied, this will overwrite the Fraction given as timestamp</param>
        public SheetSyncedAudioSampleSlice(Fraction timestamp, SheetSyncedAudioSample parentSample, Fraction unrolledTimestamp = null)
        {
            StartTimestamp = timestamp;
            EndTimestamp = timestamp;
            ParentSample = parentSample;
            // Registers itself on the parent; building the same slice twice adds it twice.
            parentSample.TimelineSlices.Add(this);

            // An unrolled timestamp replaces the local value for the offset below, while
            // StartTimestamp keeps the value passed in.
            if (unrolledTimestamp != null) {
                timestamp = unrolledTimestamp;
                UnrolledTimestamp = unrolledTimestamp;
            }

            // Needs the parent's StartTimestamp and DurationInFraction from readSample. Example: a
            // sample from 2 lasting 4 with a slice at 3 gives offset 1 and share 0.25.
            this._startTimestampInSample = Fraction.minus(timestamp, ParentSample.StartTimestamp);
            this._startTimestampPercentageOfSample = _startTimestampInSample.RealValue / ParentSample.DurationInFraction.RealValue;
        }

        public bool Equals(SheetSyncedAudioSampleSlice other)
        {
            // Compares the effective time, the unrolled timestamp if present and StartTimestamp
            // otherwise, so a slice with one and a slice without can still be equal.
            return other.ParentSample.Equals(ParentSample) && object.Equals(other.UnrolledTimestamp ?? other.StartTimestamp, UnrolledTimestamp ?? StartTimestamp);
        }
    }

    public static class SheetSyncedAudioSampleFactory
    {

        /// <summary>
        /// Returns null when the stream or path is missing, or the tempo is not positive; timeline
        /// fields are set only when parentSheet is given.
        /// </summary>
        public static SheetSyncedAudioSample readSample(Stream stream, string path, AbstractMusicSheet parentSheet, SampleFileData parentSampleData, ITimingSource timingSource, string instrumentName = null, double playbackLatency = 0, string mime = null)
        {
            SheetSyncedAudioSample sample = null;

            // Without a MIME hint the file extension is passed to Track, and ".ogg" when the path
            // has none.
            if (mime == null)
            {
                mime = System.IO.Path.GetExtension(path);
                if (mime == null || mime == string.Empty)
                {
                    mime = ".ogg"; 
                }
            }

            if (stream != null && path != null && path != string.Empty)
            {
                var track = new Track(stream, mime);

                // 70 BPM unless a tag named bpm, matched ignoring case, parses; only the first
                // such tag is read, and a parse failure keeps 70.
                float defaultValue = 70;
                float bpm = defaultValue;
                foreach (string tag in track.AdditionalFields.Keys)
                {
                    if (tag.ToLower().Equals("bpm"))
                    {
                        string value = track.AdditionalFields[tag];
                        if (!string.IsNullOrEmpty(value))
                        {
                            try
                            {
                                bpm = float.Parse(value);

                            } catch
                            {
                                // do nothing
                            }
                        }
                        break;
                    }
                }
                // A tempo still equal to 70, whether defaulted or tagged, is replaced by the
                // sheet's start tempo for paths containing the lowercase text "user" when the
                // parent is a MusicSheet.
                if (bpm == defaultValue && path.Contains("user") && parentSheet is MusicSheet musicSheet)
                {
                    bpm = musicSheet.DefaultStartTempoInBpm;
                }

                if (bpm > 0)
                {
                    string delayStr = null;
                    foreach (string tag in track.AdditionalFields.Keys)
                    {
                        if (tag.ToLower().Equals("delay"))
                        {
                            delayStr = track.AdditionalFields[tag];
                            break;
                        }
                    }

                    // 750 ms lead-in unless a delay tag, matched ignoring case, parses as a
                    // number.
                    double delayInMs = 750;
                    if (!string.IsNullOrWhiteSpace(delayStr))
                    {

                        try
                        {
                            delayInMs = double.Parse(delayStr);

                        } catch
                        {
                            // do nothing
                        }
                    }

                    // Duration comes from the track's metadata and the latency is folded into the
                    // stored delay.
                    sample = new SheetSyncedAudioSample(parentSheet, parentSampleData, track, path, delayInMs + playbackLatency, track.DurationMs, bpm);

                    if (parentSheet != null)
                    {
                        Fraction measureOfEntry;
                        // Start of the first measure; a sheet with no measures throws here.
                        Fraction absoluteTimestampOfFirstNote = parentSheet.SourceMeasures[0].AbsoluteTimestamp;
                        Fraction firstFractionInSheet = null;
                        int mIndex = 0;
                        // Search order: measures, then vertical containers, and every loop stops
                        // once a timestamp is found.
                        while (firstFractionInSheet == null && mIndex < parentSheet.SourceMeasures.Count)
                        {
                            var measure = parentSheet.SourceMeasures[mIndex++];

                            int vscIndex = 0;
                            while (firstFractionInSheet == null && vscIndex < measure.VerticalSourceStaffEntryContainers.Count)
                            {
                                var vsc = measure.VerticalSourceStaffEntryContainers[vscIndex++];

                                if(instrumentName != null)
                                {
                                    int sseIndex = 0;
                                    while (firstFractionInSheet == null && sseIndex < vsc.StaffEntries.Count)
                                    {
                                        var sse = vsc.StaffEntries[sseIndex++];
                                        // Instrument names are compared ignoring case; the first
                                        // non-rest note of the first matching staff entry gives
                                        // the timestamp.
                                        if (sse != null && sse.ParentStaff != null && sse.ParentStaff.ParentInstrument != null && sse.ParentStaff.ParentInstrument.Name != null && sse.ParentStaff.ParentInstrument.Name.ToLower().Equals(instrumentName.ToLower()))
                                        {
                                            int veIndex = 0;
                                            while (firstFractionInSheet == null && veIndex < sse.VoiceEntries.Count)
                                            {
                                                VoiceEntry vE = sse.VoiceEntries[veIndex++];
                                                int nIndex = 0;
                                                while (firstFractionInSheet == null && nIndex < vE.Notes.Count)
                                                {
                                                    Note note = vE.Notes[nIndex++];
                                                    if (!note.isRest())
                                                    {
                                                        firstFractionInSheet = note.getAbsoluteTimestamp();
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without an instrument the result depends only on the
                                    // measure, so the first container checked decides it for that
                                    // measure.
                                    VerticalSourceStaffEntryContainer firstNonRestContainer = measure.findFirstNonRestVerticalContainer();
                                    if (firstNonRestContainer != null)
                                    {
                                        firstFractionInSheet = firstNonRestContainer.getAbsoluteTimestamp();
                                    }
                                }

                            }
                        }
                        // Fallback offset used when no sounding note is found anywhere.
                        measureOfEntry = new Fraction(0, 1, 0, true);
                        if (firstFractionInSheet != null) 
                        {
                            measureOfEntry = firstFractionInSheet.sub(absoluteTimestampOfFirstNote);
                        }

                        // Start = sheet start + first-note offset − lead-in in sheet time.
                        // Example: sheet at 0, first note at 1/4 and a delay converting to 1/8
                        // give a start of 1/8, so the lead-in plays before the note.
                        Fraction delayPreStartInSheet = timingSource.getDuration(sample.DelayUntilFirstNoteInMs);

                        Fraction delayedMeasuresOfEntry = Fraction.minus(measureOfEntry, delayPreStartInSheet);
                        sample.StartTimestamp = Fraction.plus(absoluteTimestampOfFirstNote, delayedMeasuresOfEntry);
                        // Converts the current DurationMS to sheet time and adds it to the start.
                        Fraction durationOfSampleInFraction = timingSource.getDuration(sample.DurationMS);
                        sample.EndTimestampUnrolled = Fraction.plus(sample.StartTimestamp, durationOfSampleInFraction);
                        // Recomputed from the two ends, giving the length that slices later divide
                        // by.
                        sample.DurationInFraction = Fraction.minus(sample.EndTimestampUnrolled, sample.StartTimestamp);



                    }
                }
            }

            return sample;
        }

    }
}
