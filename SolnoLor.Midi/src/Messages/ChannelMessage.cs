namespace SolnoLor.Midi.Messages
{
    /// <summary>
    /// Midi channel commands; each value is the status byte with channel 0, so a status byte is
    /// (int)command | channel.
    /// </summary>
    public enum ChannelCommand
    {
        NoteOff = 0x80,
        NoteOn = 0x90,
        CONTROL_CHANGE = 0xB0,
        ProgramChange = 0xC0,
        NOTE_OFF = NoteOff,
        NOTE_ON = NoteOn,
        PROGRAM_CHANGE = ProgramChange
    }

    /// <summary>
    /// A channel message: its command and its two data bytes (key and velocity for notes, program
    /// number in Data1 for a program change).
    /// </summary>
    public class ChannelMessage : IMidiMessage
    {
        public ChannelCommand Command { get; set; }
        public int Data1 { get; }
        public int Data2 { get; }

        public ChannelMessage(ChannelCommand command, int data1, int data2)
        {
            Command = command;
            Data1 = data1;
            Data2 = data2;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
