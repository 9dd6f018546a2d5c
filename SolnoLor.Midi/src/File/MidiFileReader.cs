using System;
using System.IO;
using SolnoLor.Midi.Messages;
using SolnoLor.Midi.Sequencing;
using NAudioMidi = NAudio.Midi;

namespace SolnoLor.Midi.File
{
    /// <summary>
    /// Reads a standard midi file (through NAudio.Midi) into a Sequence of channel and meta
    /// messages; system exclusive events are left out, their ticks carried to the next event.
    /// </summary>
    public class MidiFileReader
    {
        public Sequence Sequence { get; }

        public MidiFileReader(Stream stream)
        {
            NAudioMidi.MidiFile file = new NAudioMidi.MidiFile(stream, false);
            Sequence = new Sequence(file.DeltaTicksPerQuarterNote);
            for (int i = 0; i < file.Tracks; i++)
            {
                Track track = new Track();
                long lastTime = 0;
                foreach (NAudioMidi.MidiEvent e in file.Events[i])
                {
                    IMidiMessage message = createMessage(e);
                    if (message == null)
                        continue;
                    track.MidiEventsList.Add(new MidiEvent(message, (int)(e.AbsoluteTime - lastTime)));
                    lastTime = e.AbsoluteTime;
                }
                Sequence.GetTracks.Add(new Sequence.TrackInfo(track));
            }
        }

        private static IMidiMessage createMessage(NAudioMidi.MidiEvent e)
        {
            if (e is NAudioMidi.MetaEvent meta)
            {
                // The event is written back in file form (delta 0, 0xFF, type, length, data) to
                // take its data bytes, whatever its type.
                MemoryStream ms = new MemoryStream();
                long time = e.AbsoluteTime;
                meta.Export(ref time, new BinaryWriter(ms));
                byte[] bytes = ms.ToArray();
                int pos = 3, length = 0;
                do
                    length = (length << 7) | (bytes[pos] & 0x7F);
                while ((bytes[pos++] & 0x80) != 0);
                return new MetaMessage((MetaType)meta.MetaEventType, bytes.AsSpan(pos, length).ToArray());
            }
            if (e.CommandCode >= NAudioMidi.MidiCommandCode.NoteOff && e.CommandCode <= NAudioMidi.MidiCommandCode.PitchWheelChange)
            {
                int shortMessage = e.GetAsShortMessage();
                return new ChannelMessage((ChannelCommand)(shortMessage & 0xF0), (shortMessage >> 8) & 0x7F, (shortMessage >> 16) & 0x7F);
            }
            return null;
        }
    }
}
