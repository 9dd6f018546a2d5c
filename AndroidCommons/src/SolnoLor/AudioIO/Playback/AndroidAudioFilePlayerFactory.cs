/*
 * Creates Android audio players for files through one lazily created shared factory instance; each
 * method returns a player only if its file loaded, and null otherwise.
 */
using SolnoLor.AudioIO.Interfaces;

namespace SolnoLor.AudioIO.Playback
{
    public class AndroidAudioFilePlayerFactory : IAudioFilePlayerFactory
    {
        private static AndroidAudioFilePlayerFactory singleton; 

        public static AndroidAudioFilePlayerFactory getInstance()
        {
            if (singleton == null)
            {
                singleton = new AndroidAudioFilePlayerFactory();
            }
            return singleton;
        }
        public IAudioFilePlayer generatePlayerForFile(string filepath, SheetSyncedAudioSample sampleData)
        {
            // Loaded with loadAudioFile's default speed of 1.
            var player = new AndroidAudioFilePlayer(sampleData);

            if (player.loadAudioFile(filepath))
            {
                
                return player;
            }

            return null;
        }
      
        public IAudioFilePlayer generatePlayerForFilePath(string filepath)
        {
            var player = new AndroidAudioFilePlayer();

            if (player.loadAudioFile(filepath))
            {

                return player;
            }

            return null;
        }     
    }
}
