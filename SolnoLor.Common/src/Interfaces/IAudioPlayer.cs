using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// interface for audio player
    /// </summary>
    public interface IAudioPlayer
    {
        /// <summary>
        /// opens the audio player for same number of instruments as in the input list,
        /// this method must be called before calling most of the other methods
        /// </summary>
        /// <param name="uniqueInstuments">the list of Midi instruments, unique within the list (one instrument may appear at most once)</param>
        void open(System.Collections.Generic.List<Enums.MidiInstrument> uniqueInstuments, int numberOfinstruments);

        /// <summary>
        /// closes the audio player
        /// </summary>
        void close();

        /// <summary>
        /// notifies the audio player that the tuning has changed
        /// </summary>
        /// <param name="tuningInHz">the tuning in Hz</param>
        void tuningChanged(float tuningInHz);

        /// <summary>
        /// playes a sound
        /// </summary>
        /// <param name="instrumentChannel">the instrument to play the sound with</param>
        /// <param name="key">the key to be played</param>
        /// <param name="volume">the volume</param>
        /// <param name="lengthInMs">the length of the sound in milliseconds</param>
        void playSound(int instrumentChannel, int key, float volume, int lengthInMs);

        /// <summary>
        /// stops a sound
        /// </summary>
        /// <param name="instrumentChannel">the instrument to stop</param>
        /// <param name="key">the key of the sound</param>
        void stopSound(int instrumentChannel, int key);

        /// <summary>
        /// sets the volume for the specified instrument
        /// </summary>
        void setVolume(int instrumentChannel, float volume);

        /// <summary>
        /// sets the panorama for the specified instrument
        /// </summary>
        void setPanorama(int instrumentChannel, float panorama);

        /// <summary>
        /// sets the sound of the specified instrument
        /// </summary>
        /// <param name="soundId">the sound font id (=Midi instrument id)</param>
        void setSound(int instrumentChannel, MidiInstrument soundId);

        /// <summary>
        /// notifies the audio player that the playback has stopped
        /// </summary>
        void playbackHasStopped();

        /// <summary>
        /// sets the local file path of an instrument sound font (overrides or extends the default path)
        /// </summary>
        /// <param name="soundId">the instrument sound font</param>
        /// <param name="path">the file path</param>
        void setSoundFontFilePath(MidiInstrument soundId, string path);

        /// <summary>
        /// returns the list of available sound fonts
        /// </summary>
        System.Collections.Generic.List<MidiInstrument> AvailableSoundFonts { get; }

        /// <summary>
        /// returns the list of sound fonts which are currently loaded into memory
        /// </summary>
        System.Collections.Generic.List<ISoundFont> getMemoryLoadedSoundFonts();

        /// <summary>
        /// loads a sound font for the specified instrument into memory
        /// </summary>
        /// <param name="soundId">the instrument</param>
        ISoundFont loadSoundFont(MidiInstrument soundId);

        /// <summary>
        /// releases a sound font for the specified instrument from memory
        /// </summary>
        /// <param name="soundId">the instrument</param>
        void releaseSoundFont(MidiInstrument soundId);
    }
}
