/*
 * Contracts for a single-file audio player and its factory. The player has volume, a position in
 * milliseconds, start, pause and reset, and a latency value. The factory builds a player either
 * for a sheet-synced sample or for a bare file path.
 */
namespace SolnoLor.AudioIO.Interfaces
{
    public interface IAudioFilePlayer
    {
        float Volume { get; set; }
        double PositionInMs { get; set; }
        void start();
        void pause();
        void reset();
        bool isPlaying();
        bool loadAudioFile(string filepath, float speed = 1, int semitoneTranspose = 0);
        void dispose();
        string CurrentAudioFile { get; }

        double PLAYBACK_LATENCY { get; }

    }

    public interface IAudioFilePlayerFactory
    {
        IAudioFilePlayer generatePlayerForFile(string filepath, SheetSyncedAudioSample sampleData);
        IAudioFilePlayer generatePlayerForFilePath(string filepath);
    }
    
}
