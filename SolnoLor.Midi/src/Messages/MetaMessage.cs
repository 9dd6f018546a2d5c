using System.Text;

namespace SolnoLor.Midi.Messages
{
    /// <summary>
    /// Meta message types, valued as their type byte in a midi file.
    /// </summary>
    public enum MetaType
    {
        Text = 0x01,
        Copyright = 0x02,
        TrackName = 0x03,
        Lyric = 0x05,
        Tempo = 0x51,
        TimeSignature = 0x58,
        KeySignature = 0x59
    }

    /// <summary>
    /// A meta message with its data bytes as they stand in the midi file.
    /// </summary>
    public class MetaMessage : IMidiMessage
    {
        private byte[] data;

        public MetaType Type { get; }

        public MetaMessage(MetaType type, byte[] data)
        {
            Type = type;
            this.data = data;
        }

        /// <summary>
        /// Microseconds per quarter note of a tempo message (three bytes, high byte first).
        /// </summary>
        public static int PackTempo(MetaMessage message)
        {
            return (message.data[0] << 16) | (message.data[1] << 8) | message.data[2];
        }

        public string GetDataAsString()
        {
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Sharps (positive) or flats (negative) of a key signature.
        /// </summary>
        public int GetKeySignatureAccidentals()
        {
            return (sbyte)data[0];
        }

        /// <summary>
        /// 0 for major, 1 for minor.
        /// </summary>
        public int GetKeySignatureMode()
        {
            return data[1];
        }

        public int GetTimeSignatureNumerator()
        {
            return data[0];
        }

        /// <summary>
        /// The note value of the beat: the file stores its power of two, e.g. 3 gives 8.
        /// </summary>
        public int GetTimeSignatureDenomiator()
        {
            return 1 << data[1];
        }

        public object Clone()
        {
            return new MetaMessage(Type, (byte[])data.Clone());
        }
    }
}
