/*
 * Contract for a player that holds many audio files at once, addressed in two ways: by
 * SheetSyncedAudioSample, with speed and semitone options when opening, and by a path string. The
 * parameterless start, pause, reset and isPlaying, and Volume, act on the set as a whole.
 */
using System.IO;

namespace SolnoLor.AudioIO.Interfaces
{
    public interface IMultiAudioFilePlayer
    {
        float Volume { get; set; }
        void start();
        void pause();
        void reset();
        bool isPlaying(SheetSyncedAudioSample sample);
        bool isPlaying();
        bool openAudioFile(string filepath, SheetSyncedAudioSample sampleData, float speed = 1, int semitoneTranspose = 0);
        bool openAudioFileFromStream(Stream stream, string path, SheetSyncedAudioSample sampleData, float speed = 1, int semitoneTranspose = 0);
        void closeAudioFile(SheetSyncedAudioSample sample);
        void playAudioFile(SheetSyncedAudioSample sample);
        void pauseAudioFile(SheetSyncedAudioSample sample);
        
        double getCurrentPositionInMs(SheetSyncedAudioSample sample);
        bool setCurrentPositionInMs(SheetSyncedAudioSample sample, double position);


        double playbackLatency();
        /// <summary>
        /// The path-keyed group: the same path string that opened a file addresses it in every
        /// later play, pause, reset, close and volume call.
        /// </summary>
        bool openAudioFile(Stream stream, string path);
        bool playAudioFile(string path);
        bool pauseAudioFile(string path);
        bool resetAudioFile(string path);
        void closeAudioFile(string path);
        void setAudioFileVolume(string path, float volume);

    }
}
