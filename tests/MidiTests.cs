/*
 * Builds a small MIDI file in memory and reads it through MidiReader, into a full MusicSheet or
 * into library parameters, and through Midi2TextReader, into note onsets and offsets in seconds.
 * The tests check the measures, rests and pitches, the instrument chosen by a program change, the
 * 120 bpm fallback when no tempo is given, and how a pickup bar is handled. They also check that a
 * sample player falls back to the piano on a channel with no program change, and that every
 * General MIDI instrument has a resource name. Tests that build sheets first install the shared
 * TestLogger so that logged errors are collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Midi;
using SolnoLor.Midi.Midi2Text;
using SolnoLor.Midi.Resources;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.VoiceData;
using Xunit;

namespace TelvaLia.Tests
{
    /// <summary>
    /// SolnoLor.Midi (MIDI reading).
    /// </summary>
    public class MidiTests
    {
        /// <summary>
        /// A format 1 file, 480 ticks a quarter: a meta track (tempo 120 bpm unless left out, 4/4, C major,
        /// name "Song") and a track of the given program (piano by default): C4, E4 (ended by a note-on of velocity 0, in running status),
        /// a quarter rest, G4, then a whole C5; or the given note track.
        /// </summary>
        internal static MemoryStream midiFile(bool withTempo = true, byte program = 0, byte[] noteTrack = null)
        {
            // Every meta event here has a delta time of 0, so all of them take effect at tick 0.
            List<byte> meta = new List<byte> { 0, 0xFF, 0x58, 4, 4, 2, 24, 8, 0, 0xFF, 0x59, 2, 0, 0, 0, 0xFF, 0x03, 4, (byte)'S', (byte)'o', (byte)'n', (byte)'g' };
            if (withTempo)
                meta.InsertRange(0, new byte[] { 0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20 });
            // A given noteTrack replaces the whole default track, including its program change, so
            // such a track plays on a channel that never had a program set.
            byte[] notes = noteTrack ?? new byte[] { 0, 0xC0, program, 0, 0x90, 60, 100, 0x83, 0x60, 0x80, 60, 0, 0, 0x90, 64, 100, 0x83, 0x60, 64, 0,
                0x83, 0x60, 67, 100, 0x83, 0x60, 0x80, 67, 0, 0, 0x90, 72, 100, 0x8F, 0x00, 0x80, 72, 0 };
            // The header announces two tracks, which matches the two chunks the loop below
            // appends.
            List<byte> file = new List<byte> { (byte)'M', (byte)'T', (byte)'h', (byte)'d', 0, 0, 0, 6, 0, 1, 0, 2, 0x01, 0xE0 };
            foreach (IList<byte> track in new[] { meta, notes.ToList() })
            {
                // The length fits in the last byte alone, and Count + 4 includes the end-of-track
                // event added below, so a track's own bytes must stay under 252.
                file.AddRange(new byte[] { (byte)'M', (byte)'T', (byte)'r', (byte)'k', 0, 0, 0, (byte)(track.Count + 4) });
                file.AddRange(track);
                file.AddRange(new byte[] { 0, 0xFF, 0x2F, 0 });
            }
            // A new MemoryStream over the array starts at position 0, so a reader begins at the
            // header.
            return new MemoryStream(file.ToArray());
        }

        [Fact]
        public void MidiFileReadsIntoMeasuresNotesAndRests()
        {
            TestLogger.Install();
            // The title "song" comes from the file path without its folder or extension, not from
            // the track name "Song".
            MusicSheet sheet = (MusicSheet)new MidiReader().createIMusicSheet(midiFile(), "dir/song.mid");

            Assert.Equal("song", sheet.Title.Text);
            Assert.Equal(120f, sheet.DefaultStartTempoInBpm);
            Assert.Single(sheet.Instruments);
            Assert.Single(sheet.Staves);
            // An unnamed track is named after its program.
            Assert.Equal("Acoustic_Grand_Piano", sheet.Instruments[0].Name);
            // Four quarters fill the first 4/4 measure and the whole C5 fills the second, which
            // gives two measures of length 1.
            Assert.Equal(2, sheet.SourceMeasures.Count);
            Assert.All(sheet.SourceMeasures, m => Assert.Equal(new Fraction(1, 1), m.Duration));
            // (timestamp in the measure, pitch or null for a rest, length) of each measure
            var measures = sheet.SourceMeasures.Select(m => m.VerticalSourceStaffEntryContainers
                .SelectMany(c => c.StaffEntries).Where(e => e != null)
                .SelectMany(e => e.VoiceEntries.SelectMany(v => v.Notes.Select(n => (e.Timestamp.RealValue, n.Pitch, n.Length))))
                .OrderBy(n => n.RealValue).ToList()).ToList();
            // Timestamps are in whole notes from the start of the measure. E4 ends at tick 960 and
            // G4 starts at tick 1440, so the gap at 0.5 becomes a quarter rest with a null pitch.
            Assert.Equal(new (float, Pitch, Fraction)[] {
                (0f, new Pitch(NoteEnum.C, 1, AccidentalEnum.NONE), new Fraction(1, 4)),
                (0.25f, new Pitch(NoteEnum.E, 1, AccidentalEnum.NONE), new Fraction(1, 4)),
                (0.5f, null, new Fraction(1, 4)),
                (0.75f, new Pitch(NoteEnum.G, 1, AccidentalEnum.NONE), new Fraction(1, 4)) }, measures[0]);
            // MIDI key 72 sits one octave above key 60, so it maps to octave 2 where key 60 maps
            // to octave 1.
            Assert.Equal(new (float, Pitch, Fraction)[] { (0f, new Pitch(NoteEnum.C, 2, AccidentalEnum.NONE), new Fraction(1, 1)) }, measures[1]);
        }

        [Fact]
        public void ProgramChangeChoosesTheGeneralMidiInstrument()
        {
            TestLogger.Install();
            // Program 40 gives Violin and the default program 0 gives Acoustic_Grand_Piano, so
            // program numbers index MidiInstrument from 0.
            Assert.Equal(MidiInstrument.Violin, ((MusicSheet)new MidiReader().createIMusicSheet(midiFile(program: 40), "v.mid")).Instruments[0].MidiInstrumentId);
            Assert.Equal(MidiInstrument.Acoustic_Grand_Piano, ((MusicSheet)new MidiReader().createIMusicSheet(midiFile(), "p.mid")).Instruments[0].MidiInstrumentId);
        }

        [Fact]
        public void MidiFileGivesLibraryParameters()
        {
            LibrarySheet entry = new LibrarySheet("x");
            // The entry is passed by ref and filled in place: the title from the file name, the
            // BPM from the tempo, and the Filename as the given path.
            new MidiReader().readMusicSheetParameters(ref entry, midiFile(), "dir/song.mid");
            Assert.Equal("song", entry.Title);
            Assert.Equal(120f, entry.BPM);
            Assert.Equal("dir/song.mid", entry.Filename);
        }

        [Fact]
        public void Midi2TextGivesOnsetsAndOffsetsInSeconds()
        {
            Midi2TextReader reader = new Midi2TextReader();
            // This first read is thrown away; the second read shows that the reader does not carry
            // entries over from one file to the next.
            reader.readMusicSheet(midiFile());
            // A second read with the same reader gives this file's notes alone.
            List<MidiEntry> entries = reader.readMusicSheet(midiFile());

            Assert.Equal(new[] { 60, 64, 67, 72 }, entries.Select(e => e.MidiKey));
            // At 120 bpm and 480 ticks a quarter, one quarter lasts 0.5 s: C4 starts at 0, E4 at
            // 0.5, the rest takes 1.0 to 1.5, G4 starts at 1.5 and C5 at 2.0.
            Assert.Equal(new[] { 0, 0.5, 1.5, 2.0 }, entries.Select(e => Math.Round(e.OnsetTime, 6)));
            // The whole-note C5 lasts 4 × 0.5 = 2 s, so it ends at 4.0.
            Assert.Equal(new[] { 0.5, 1.0, 2.0, 4.0 }, entries.Select(e => Math.Round(e.OffsetTime.Value, 6)));
            // Key 72 is C5, about 523.2511 Hz in equal temperament with A4 at 440 Hz. The exact
            // comparison therefore needs the reader to round the frequency to three decimals.
            Assert.Equal(523.251, entries[3].Frequency);
        }

        [Fact]
        public void FileWithoutTempoDoesNotCrash()
        {
            TestLogger.Install();
            MusicSheet sheet = (MusicSheet)new MidiReader().createIMusicSheet(midiFile(false), "song.mid");
            Assert.Equal(2, sheet.SourceMeasures.Count);
            // Without a tempo event MIDI's default of 120 bpm holds.
            Assert.Equal(120f, sheet.DefaultStartTempoInBpm);
            // The onsets match the file that has an explicit 120 bpm tempo, so the seconds come
            // out the same when no tempo is given.
            Assert.Equal(new[] { 0, 0.5, 1.5, 2.0 }, new Midi2TextReader().readMusicSheet(midiFile(false)).Select(e => Math.Round(e.OnsetTime, 6)));
        }

        [Fact]
        public void PickupFileKeepsItsFirstAndLastNotes()
        {
            TestLogger.Install();
            // 4/4 from a quarter G4 pickup: a whole C5, a whole D5, then a half E5 in the last measure.
            byte[] notes = { 0, 0x90, 67, 100, 0x83, 0x60, 67, 0, 0, 72, 100, 0x8F, 0x00, 72, 0, 0, 74, 100, 0x8F, 0x00, 74, 0, 0, 76, 100, 0x87, 0x40, 76, 0 };
            MusicSheet sheet = (MusicSheet)new MidiReader().createIMusicSheet(midiFile(noteTrack: notes), "pickup.mid");

            // The quarter G4 does not fill a 4/4 bar, so the first measure is implicit instead of
            // being padded with a leading rest.
            Assert.True(sheet.SourceMeasures[0].ImplicitMeasure);
            SourceStaffEntry first = sheet.SourceMeasures[0].VerticalSourceStaffEntryContainers[0].StaffEntries[0];
            Assert.Equal(new Fraction(0, 1), first.Timestamp);
            Assert.Equal(new Pitch(NoteEnum.G, 1, AccidentalEnum.NONE), first.VoiceEntries[0].Notes[0].Pitch);
            // The sheet has four measures: the pickup, the whole C5, the whole D5 and a last
            // measure holding the half E5.
            Assert.Equal(4, sheet.SourceMeasures.Count);
            Assert.Contains(sheet.SourceMeasures[3].VerticalSourceStaffEntryContainers.SelectMany(c => c.StaffEntries).Where(e => e != null)
                .SelectMany(e => e.VoiceEntries.SelectMany(v => v.Notes)), n => Equals(n.Pitch, new Pitch(NoteEnum.E, 2, AccidentalEnum.NONE)));
        }

        /// <summary>A sample player whose piano has a sample for C4 alone; it records what it plays.</summary>
        private class RecordingSamplePlayer : AbstractSamplePlayer
        {
            /// <summary>
            /// Holds each sample handle passed to playSound, in call order.
            /// </summary>
            public readonly List<IDisposable> Played = new List<IDisposable>();

            public RecordingSamplePlayer()
            {
                // Only key 60 gets a sample, and IndexOfExistingSample points the key at its own
                // slot.
                piano.Samples[60].Sample = new MemoryStream();
                piano.Samples[60].IndexOfExistingSample = 60;
            }

            protected override IDisposable playSound(IDisposable sample, float volume, float panorama, int lengthInMs, bool playCompleteSample, float playBackSpeedFactor)
            {
                Played.Add(sample);
                // A fresh stream serves as the handle of the sound being played.
                return new MemoryStream();
            }

            /// <summary>
            /// Left empty so that no audio file is loaded.
            /// </summary>
            protected override void setSoundFontSampleFromFile(string audioFilePath, SoundFont soundFont, int key)
            {
            }
        }

        [Fact]
        public void NoteOnAChannelWithoutProgramChangePlaysThePiano()
        {
            TestLogger.Install();
            var player = new RecordingSamplePlayer();
            // An empty instrument list leaves every channel without an assigned program.
            player.open(new List<MidiInstrument>());

            // Plays key 60 on channel 3 at volume 1 for 500 ms.
            player.playSound(3, 60, 1f, 500);

            // Exactly one sample is played, and only the piano has one, so the unassigned channel
            // used the piano.
            Assert.Single(player.Played);
        }

        [Fact]
        public void EveryGeneralMidiInstrumentHasAName()
        {
            // Each of the 128 General MIDI programs needs an enum name. A value with no name gives
            // null, and GetString(null) throws an exception, which fails the test.
            for (int i = 0; i < 128; i++)
                Assert.False(string.IsNullOrEmpty(MidiResources.ResourceManager.GetString(Enum.GetName(typeof(MidiInstrument), i))));
            Assert.Equal("Strings (continued)", MidiResources.midi_instrument_group_strings_continued);
        }
    }
}
