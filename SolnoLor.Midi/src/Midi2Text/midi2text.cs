/*
 * Reads a MIDI file and turns each matched note-on/note-off pair into a timed note with start and
 * end in seconds and a frequency, while also gathering statistics about the piece. readMusicSheet
 * clears everything left from a previous read, loads the sequence and hands off to
 * parseMidiEvents. parseMidiEvents walks every track's events, keeping a running absolute tick,
 * and pairs each note-off with the open note-on of the same key. Along the way it fills a
 * pitch-class histogram, onset-interval and note-length histograms, and per-track records holding
 * time events plus key and time signatures. The collected notes are sorted by onset before they
 * are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Midi.File;
using SolnoLor.Midi.Messages;
using SolnoLor.Midi.Sequencing;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using Newtonsoft.Json;

namespace SolnoLor.Midi.Midi2Text
{
    /// <summary>
    /// One sounded note: onset and optional offset in seconds, its MIDI key, and a frequency
    /// derived from the key and the reference tuning.
    /// </summary>
    public class MidiEntry
    {
        public double OnsetTime;
        public double? OffsetTime;
        public int MidiKey;
        /// <summary>
        /// Stays 0 when the entry is built without an offset.
        /// </summary>
        public double Duration;
        public double Tuning;
        public double Frequency;

        /// <summary>
        /// Duration is set only when an offset is given. Frequency is equal-tempered relative to
        /// key 69 at the tuning, rounded to 3 decimals: key 81 at 440 gives 880, and key 60 gives
        /// 440 * 2^(-9/12) = 261.626.
        /// </summary>
        public MidiEntry(double onsetTime, int midiKey, double tuning = 440.0, double? offsetTime = null)
        {
            this.OnsetTime = onsetTime;
            this.OffsetTime = offsetTime;
            if (offsetTime != null)
            {
                this.Duration = (double)(offsetTime - onsetTime);
            }
            this.MidiKey = midiKey;
            this.Tuning = tuning;
            this.Frequency = Math.Round(tuning * Math.Pow(2, (midiKey - 69) / 12.0), 3);
        }
    }

    public class Midi2TextReader
    {
        private Sequence sequence;
        /// <summary>
        /// Pairs of (onset-to-onset interval in ticks, count), sorted by count descending at the
        /// end of parsing.
        /// </summary>
        private List<KeyValuePair<int, int>> onToOnDurationDict = new List<KeyValuePair<int, int>>();
        /// <summary>
        /// Pairs of (note length in ticks, count), sorted by count descending at the end of
        /// parsing.
        /// </summary>
        private List<KeyValuePair<int, int>> onToOffDurationDict = new List<KeyValuePair<int, int>>();
        private Dictionary<float, float> lengthCorrelationDict = new Dictionary<float, float>();
        /// <summary>
        /// Pitch-class histogram over all tracks of one read: key % 12 mapped to its number of
        /// note-ons.
        /// </summary>
        private Dictionary<int, int> keyDict = new Dictionary<int, int>();
        /// <summary>
        /// Holds only the tracks that contained at least one note-on.
        /// </summary>
        private List<MidiInstrumentTrack> instruments = new List<MidiInstrumentTrack>();
        /// <summary>
        /// The same list instance is returned by readMusicSheet and cleared at the start of the
        /// next read, so a caller still holding it sees it emptied.
        /// </summary>
        public List<MidiEntry> TimeSeries = new List<MidiEntry>();
        /// <summary>
        /// First tempo found, in microseconds per quarter note; 0 means none has been seen yet.
        /// </summary>
        private int microsecondsPerQuarterNote;
        public double msPerTick;
        /// <summary>
        /// Reference frequency for key 69, passed into every MidiEntry.
        /// </summary>
        public double Tuning = 440.0;
        public bool LogLevelDebug = false;

        public List<MidiEntry> readMusicSheet(string filepath)
        {
            var stream = System.IO.File.OpenRead(filepath);
            return this.readMusicSheet(stream);
        }

        public List<MidiEntry> readMusicSheet(System.IO.Stream stream)
        {
            // Resetting all state lets one reader be reused; without it, histograms, instruments
            // and notes from earlier files would pile up.
            onToOnDurationDict.Clear();
            onToOffDurationDict.Clear();
            lengthCorrelationDict.Clear();
            keyDict.Clear();
            instruments.Clear();
            TimeSeries.Clear();

            var reader = new MidiFileReader(stream);
            this.sequence = reader.Sequence;
            // Fills TimeSeries, the histograms and the instruments. Note times are converted to
            // seconds inside this call, using the msPerTick in effect when each note-off is
            // reached.
            int endTicks = this.parseMidiEvents();

            //compute temporal values
            int milliseconds_per_quarter = (this.microsecondsPerQuarterNote == 0 ? 500000 : this.microsecondsPerQuarterNote) / 1000;
            // Recomputes msPerTick from the first tempo, or 500000 µs when none was found. The
            // microseconds are truncated to whole milliseconds by integer division: 500000 gives
            // 500 ms, and with Division 480 that is about 1.0417 ms per tick. The entries already
            // built keep their times.
            this.msPerTick = (double)milliseconds_per_quarter / (double)sequence.Division;
            if (this.LogLevelDebug)
            {
                Console.WriteLine("msPerTick: " + this.msPerTick);
            }

            //sort by start time
            this.TimeSeries.Sort((a, b) => a.OnsetTime.CompareTo(b.OnsetTime));

            return this.TimeSeries;
        }

        /// <summary>
        /// Visits tracks in sequence order and returns the largest tick of any matched note-off
        /// across all tracks, or 0 when there is none.
        /// </summary>
        private int parseMidiEvents()
        {
            this.microsecondsPerQuarterNote = 0;
            // MIDI's default tempo (120 bpm) until the first tempo event
            this.msPerTick = 500.0 / sequence.Division;
            // overlayDict counts onset-to-onset intervals and lengthDict counts note durations,
            // both across all tracks.
            Dictionary<int, int> overlayDict = new Dictionary<int, int>();
            Dictionary<int, int> lengthDict = new Dictionary<int, int>();

            int max_ticks = 0;

            foreach (Sequence.TrackInfo info in sequence.GetTracks)
            {
                Track trk = info.trk;
                // Open notes are keyed by note number only, so notes on different channels within
                // one track share entries.
                Dictionary<int, MidiTimeEvent> noteOnTimeEventDict = new Dictionary<int, MidiTimeEvent>();
                Dictionary<int, KeyValuePair<int, int>> noteOnDict = new Dictionary<int, KeyValuePair<int, int>>();
                int totalTicks = 0;
                int endTicks = 0;
                // Onset ticks of the notes that ended since the last note-on in this track.
                List<int> MidiEventCache = new List<int>();

                //Track metadata
                MidiInstrumentTrack instrumentTrack = new MidiInstrumentTrack();
                // Running sum and count of note-on keys, used for the track's average key.
                int acckey = 0;
                int acccounter = 0;

                //start instrument with 0 time event
                MidiTimeEvent currentTimeEvent = new MidiTimeEvent(totalTicks);
                // Guarantees a time event at tick 0, so events at the very start have somewhere to
                // attach.
                instrumentTrack.TimeEvents.Add(currentTimeEvent);

                foreach (MidiEvent evt in trk.MidiEventsList)
                {
                    // Delta times are summed into an absolute tick. A new time event is created
                    // only when the tick advances, so all events at one tick share a single time
                    // event.
                    totalTicks += evt.Ticks;
                    if (currentTimeEvent.startOffset != totalTicks)
                    {
                        currentTimeEvent = new MidiTimeEvent(totalTicks);
                        instrumentTrack.TimeEvents.Add(currentTimeEvent);
                    }

                    IMidiMessage msg = evt.Message;
                    if (msg is ChannelMessage)
                    {
                        ChannelMessage cmsg = (ChannelMessage)msg;
                        if (cmsg.Command == ChannelCommand.NoteOn && cmsg.Data2 == 0)
                        {
                            /*
                            MIDI note ON with zero velocity = note OFF
                            http://midi.teragonaudio.com/tech/midispec/rules.htm
                             */
                            cmsg.Command = ChannelCommand.NoteOff;
                        }


                        switch (cmsg.Command)
                        {
                            case ChannelCommand.NoteOn:
                                var key = cmsg.Data1;

                                //instrument track stats
                                acckey += key;
                                acccounter++;

                                //key stats
                                var keyclass = key % 12;
                                // Pitch class, e.g. key 61 gives 1.
                                if (this.keyDict.ContainsKey(keyclass))
                                {
                                    this.keyDict[keyclass]++;
                                } else
                                {
                                    this.keyDict.Add(keyclass, 1);
                                }

                                //time stats
                                if (noteOnTimeEventDict.ContainsKey(key))
                                {
                                    // A second note-on for a key before its note-off replaces the
                                    // open onset, so the earlier onset is never paired.
                                    noteOnTimeEventDict[key] = currentTimeEvent;
                                } else
                                {
                                    noteOnTimeEventDict.Add(key, currentTimeEvent);
                                }

                                //compute noteOn-noteOn interval
                                foreach (var prevNoteOffTicks in MidiEventCache)
                                {
                                    // The interval runs from the onset of each note that ended
                                    // since the previous note-on, not from its release. For
                                    // example, on at 0, off at 480, next on at 480 counts 480.
                                    // Clearing the cache afterwards counts each ended note once.
                                    var length = totalTicks - prevNoteOffTicks; //noteOn - noteOff
                                    if (overlayDict.ContainsKey(length))
                                    {
                                        overlayDict[length]++;
                                    }
                                    else
                                    {
                                        overlayDict.Add(length, 1);
                                    }
                                }
                                MidiEventCache.Clear();

                                break;
                            case ChannelCommand.NoteOff:
                                var offkey = cmsg.Data1;
                                // A note-off with no open note-on for that key is ignored.
                                if (noteOnTimeEventDict.ContainsKey(offkey))
                                {
                                    MidiTimeEvent lastEvent = noteOnTimeEventDict[offkey];
                                    MidiEventCache.Add(lastEvent.startOffset);

                                    int noteDurationTicks = totalTicks - lastEvent.startOffset;

                                    // For example, start tick 960 with msPerTick 500/480 gives
                                    // 1000 ms, which is 1.0 s. A tempo met later in event order
                                    // does not change notes already recorded.
                                    double noteStart = lastEvent.startOffset * msPerTick;
                                    double noteStartSec = noteStart / 1000; //in seconds
                                    double noteEnd = totalTicks * msPerTick;
                                    double noteEndSec = noteEnd / 1000;
                                    var frequency = this.Tuning * Math.Pow(2, (offkey - 69) / 12.0);

                                    this.TimeSeries.Add(new MidiEntry(noteStartSec, offkey, this.Tuning, noteEndSec));

                                    //compute note length
                                    if (lengthDict.ContainsKey(noteDurationTicks))
                                    {
                                        lengthDict[noteDurationTicks]++;
                                    }
                                    else
                                    {
                                        lengthDict.Add(noteDurationTicks, 1);
                                    }

                                    // Removing the key closes the note, so a repeated note-off
                                    // without a new note-on is ignored.
                                    noteOnTimeEventDict.Remove(offkey);
                                    // The note is stored on the time event of its onset, not its
                                    // release.
                                    lastEvent.commands.Add(new MidiNoteEntry
                                    {
                                        key = offkey,
                                        length = noteDurationTicks,
                                        timeEvent = lastEvent
                                    });

                                    // max_ticks spans all tracks, while endTicks is per track.
                                    max_ticks = Math.Max(max_ticks, totalTicks);
                                    endTicks = totalTicks;
                                }

                                break;
                            case ChannelCommand.ProgramChange:
                                var instrument = cmsg.Data1;
                                // If a track has several program changes, the last one sets the
                                // instrument.
                                instrumentTrack.MidiInstrumentId = instrument;
                                break;
                            default:
                                break;
                        }

                    }
                    else if (msg is MetaMessage)
                    {
                        MetaMessage mmsg = (MetaMessage)msg;

                        switch (mmsg.Type)
                        {
                            case MetaType.Tempo:
                                // Only the first tempo met, in track order, is used; later tempo
                                // events are ignored. Here the fractional milliseconds are kept:
                                // 600000 µs gives 600.0 ms, and with Division 480 that is 1.25 ms
                                // per tick.
                                if (this.microsecondsPerQuarterNote == 0)
                                {
                                    //use first tempo
                                    this.microsecondsPerQuarterNote = MetaMessage.PackTempo(mmsg);
                                    var milliseconds_per_quarter = microsecondsPerQuarterNote / 1000.0;
                                    if (this.LogLevelDebug)
                                    {
                                        Console.WriteLine("milliseconds per quarter: " + milliseconds_per_quarter);
                                    }
                                    this.msPerTick = milliseconds_per_quarter / sequence.Division;
                                }
                                break;
                            case MetaType.Copyright:
                                var copyright = mmsg.GetDataAsString();
                                break;
                            case MetaType.KeySignature:

                                int accidentals = mmsg.GetKeySignatureAccidentals();
                                int scaleType = mmsg.GetKeySignatureMode();

                                KeyEnum keyScale = KeyEnum.Major;
                                // Mode 1 gives minor; any other value leaves major.
                                if (scaleType == 1)
                                {
                                    keyScale = KeyEnum.minor;
                                }

                                var keySig = new KeyInstruction((short) accidentals, keyScale);
                                // Attached to the time event at the current tick.
                                currentTimeEvent.commands.Add(keySig);

                                break;

                            case MetaType.TimeSignature:

                                var num = mmsg.GetTimeSignatureNumerator();
                                var den = mmsg.GetTimeSignatureDenomiator();
                                var timeSig = new RhythmInstruction(new Fraction(num, den), RhythmSymbolEnum.Normal);
                                // Attached to the time event at the current tick.
                                currentTimeEvent.commands.Add(timeSig);
                                break;
                        }

                    }

                }

                // Tracks without note-ons, such as tempo-only tracks, are dropped. The average is
                // fractional: keys 60, 64 and 67 give 63.667.
                if (acccounter > 0)
                {
                    instrumentTrack.hasNotes = true;
                    instrumentTrack.AverageKey = acckey / (float)acccounter;
                    this.instruments.Add(instrumentTrack);
                }
            }

            // Turns the histograms into lists ordered by count, most frequent first.
            this.onToOnDurationDict = overlayDict.OrderByDescending(x => x.Value).ToList();
            this.onToOffDurationDict = lengthDict.OrderByDescending(x => x.Value).ToList();

            return max_ticks;
        }

        /// <summary>
        /// Writes value as indented JSON to the trace output for debugging.
        /// </summary>
        public void console_dir(object value)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine(JsonConvert.SerializeObject(value, Formatting.Indented));
            }
            catch (Exception exc)
            {
                // Serialization failures are reported to the trace output instead of being thrown
                // to the caller.
                System.Diagnostics.Trace.WriteLine("Object could not be formatted. Does it include any interfaces? Exception Message: " + exc.Message);
            }
        }
    }
}
