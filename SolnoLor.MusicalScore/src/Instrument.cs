/*
 * Holds one part's staves, voices and sub-instruments, and spreads settings to them. The playback
 * flag setters store their value and then copy it to every voice already in Voices.
 * MidiInstrumentId writes through to all sub-instruments. The per-voice and per-staff setters
 * change only the entries with the given id. A parameter change asked of the instrument as a whole
 * is handed to the controller given at construction. Dispose only drops the change delegate.
 */
using System.Collections.Generic;
using GalmeTix.Helpers;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore
{
    /// <summary>
    /// A part of the score with its staves, voices and sounds (sub-instruments). The playback
    /// flags set on the instrument are passed on to its voices, which the iterator filters by.
    /// </summary>
    public class Instrument : InstrumentalGroup, ISettableInstrument
    {
        private MidiInstrument midiInstrumentId;
        /// <summary>
        /// Voices added after one of these setters has run keep their own values until the flag is
        /// set again.
        /// </summary>
        private bool audible = true, solo, visible = true, following = true, pitchMonitor = true;
        private readonly IInstrumentController instrumentController;

        /// <summary>
        /// The base takes idString as its name, so Name starts out equal to IdString.
        /// </summary>
        public Instrument(int id, string idString, IInstrumentController instrumentController, MusicSheet musicSheet, InstrumentalGroup parent)
            : base(idString, musicSheet, parent)
        {
            Id = id;
            IdString = idString;
            this.instrumentController = instrumentController;
        }

        public int Id { get; }
        public string IdString { get; }
        public MusicSheet GetMusicSheet => musicSheet;
        public List<Staff> Staves { get; } = new List<Staff>();
        public List<Voice> Voices { get; } = new List<Voice>();
        public List<SubInstrument> SubInstruments { get; } = new List<SubInstrument>();
        public List<int> LyricVersesNumbers { get; } = new List<int>();
        public bool HasLyrics { get; set; }
        public bool HasChordSymbols { get; set; }
        public Label NameLabel => new Label(Name);

        /// <summary>
        /// The sound of the first sub-instrument; setting it sets all sub-instruments.
        /// </summary>
        public MidiInstrument MidiInstrumentId
        {
            // Once there are sub-instruments the stored field is ignored. For example, setting X
            // with two sub-instruments makes both X, and the getter then reads the first.
            get => SubInstruments.Count > 0 ? SubInstruments[0].MidiInstrumentId : midiInstrumentId;
            set
            {
                // The field is kept as well, so the value is not lost while SubInstruments is
                // still empty.
                midiInstrumentId = value;
                foreach (SubInstrument subInstrument in SubInstruments)
                {
                    subInstrument.MidiInstrumentId = value;
                }
            }
        }

        public bool Audible
        {
            get => audible;
            // Every voice in the list gets the new value, even one that was changed on its own
            // through setVoiceAudible.
            set { audible = value; Voices.ForEach(v => v.Audible = value); }
        }

        public bool Solo
        {
            get => solo;
            set { solo = value; Voices.ForEach(v => v.Solo = value); }
        }

        public bool Visible
        {
            get => visible;
            set { visible = value; Voices.ForEach(v => v.Visible = value); }
        }

        public bool Following
        {
            get => following;
            set { following = value; Voices.ForEach(v => v.Following = value); }
        }

        public bool PitchMonitor
        {
            get => pitchMonitor;
            set { pitchMonitor = value; Voices.ForEach(v => v.PitchMonitor = value); }
        }

        public bool Mute { get; set; }
        public bool Highlight { get; set; }
        public float Volume { get; set; } = 1;
        public int UserTranspose { get; set; }
        /// <summary>
        /// Only the user's transpose counts here; SourceGivenTranspose is not added.
        /// </summary>
        public int Transpose => UserTranspose;
        public int SourceGivenTranspose { get; set; }
        public TransposingInstrument NotateFor { get; set; }

        public InstrumentParameterChangedDelegate InstrumentParameterChanged { get; set; }

        public void createStaves(int numberOfStaves)
        {
            for (int i = 0; i < numberOfStaves; i++)
            {
                // Numbers start at 1, so createStaves(2) adds staves numbered 1 and 2.
                Staves.Add(new Staff(this, i + 1));
            }
        }

        /// <summary>
        /// The sub-instrument with the given id (MusicXML score-instrument id), or null.
        /// </summary>
        public SubInstrument getSubInstrument(string subInstrumentIdString)
        {
            // List.Find returns the first match, or null when no id matches.
            return SubInstruments.Find(s => s.IdString == subInstrumentIdString);
        }

        /// <summary>
        /// A change asked of the instrument itself goes through its controller (the core), which
        /// stores the value, tells the listeners and does the rest of the change.
        /// </summary>
        public void setInstrumentParameter(InstrumentParameters parameter, object value)
        {
            // With no controller the request is dropped silently; the numeric Id is sent, not
            // IdString.
            instrumentController?.requestInstrumentParameter(Id, parameter, value);
        }

        public void setVoiceAudible(int voiceId, bool audible)
        {
            // FindAll changes every voice that shares the id, and does nothing when none matches.
            Voices.FindAll(v => v.VoiceId == voiceId).ForEach(v => v.Audible = audible);
        }

        public void setVoiceFollowing(int voiceId, bool follow)
        {
            Voices.FindAll(v => v.VoiceId == voiceId).ForEach(v => v.Following = follow);
        }

        public void setVoicePitchMonitor(int voiceId, bool pitchMonitor)
        {
            Voices.FindAll(v => v.VoiceId == voiceId).ForEach(v => v.PitchMonitor = pitchMonitor);
        }

        public void setStaffAudible(int staffId, bool audible)
        {
            // Staves are matched by Id in the same way; all matches change, and an unknown id
            // changes nothing.
            Staves.FindAll(s => s.Id == staffId).ForEach(s => s.Audible = audible);
        }

        public void setStaffFollow(int staffId, bool follow)
        {
            Staves.FindAll(s => s.Id == staffId).ForEach(s => s.Following = follow);
        }

        public void setStaffPitchMonitor(int staffId, bool pitchMonitor)
        {
            Staves.FindAll(s => s.Id == staffId).ForEach(s => s.PitchMonitor = pitchMonitor);
        }

        public void Dispose()
        {
            // Clearing the delegate releases the listeners; staves, voices and flags stay as they
            // are.
            InstrumentParameterChanged = null;
        }
    }
}
