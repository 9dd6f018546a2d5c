#region using directives


#endregion

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// interface for Midi Player
    /// </summary>
    public interface IMidiPlayer
    {
        // Public Methods

        /// <summary>
        /// initializes the midi player
        /// </summary>
        /// <param name="numberOfMidiChannels">the number of Midi channels to open</param>
        void open(int numberOfMidiChannels);

        /// <summary>
        /// closes the midi player and the Midi device and frees all resources claimed by this player
        /// </summary>
        void closeMidi();

        /// <summary>
        /// sets a new instrument on a midi player
        /// </summary>
        /// <param name="MidiChannel">the Midi channel number</param>
        /// <param name="instrument">the instrument id</param>
        void setInstrument(int MidiChannel, int instrument);
        
        /// <summary>
        /// plays a midi key
        /// </summary>
        /// <param name="MidiChannel">the Midi channel number</param>
        /// <param name="key">the key id</param>
        void playSound(int MidiChannel, int key, int velocity);

        /// <summary>
        /// stops a midi key immediately
        /// </summary>
        /// <param name="MidiChannel">the Midi channel number</param>
        /// <param name="key">the key id</param>
        void stopSound(int MidiChannel, int key);

        /// <summary>
        /// sends a continuous controller event to the specified Midi channel
        /// </summary>
        void setContinuousController(int MidiChannel, int controllerNumber, int value);
    }
}
