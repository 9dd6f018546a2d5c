/*
 * Plays an audio file through Android's MediaPlayer behind the shared player interface. Position
 * and volume are also kept in fields, so a position set before loading is applied to the next
 * player. Position reads fall back to the stored value when no player exists. loadAudioFile
 * prepares a new player completely before replacing and releasing the old one, and the control
 * methods do nothing while no player is loaded.
 */
using System;
using Android.Content;
using Android.Media;

namespace SolnoLor.AudioIO.Playback
{
    public class AndroidAudioFilePlayer : AbstractAudioFilePlayer
    {
        /// <summary>
        /// Shared by all instances and set through SetContext.
        /// </summary>
        protected static Context androidContext;
        double _positionInMs;
        protected MediaPlayer player;  
        protected float _currentVolume;
    
        public static void SetContext(Context context)
        {
            androidContext = context;
        }

        public override double PositionInMs
        {
            get
            {
                // The field is only a fallback and is not updated during playback.
                return player == null ? _positionInMs : player.CurrentPosition;
            }
            set
            {
                _positionInMs = value;
                player?.SeekTo(Convert.ToInt32(value));
            }
        }

        /// <summary>
        /// Fixed at 100 ms; the setter ignores assignments.
        /// </summary>
        public override double PLAYBACK_LATENCY { get => 100.0;
            protected set { }
        }


        #region Public methods
        #region Getters and setters
        public override float Volume { 
            get => _currentVolume; 
            set 
            { 
                _currentVolume = value;
                // The same level is used for the left and right channels.
                player?.SetVolume(value, value);
            }
        }

        #endregion

        #region Playback control

        internal AndroidAudioFilePlayer(SheetSyncedAudioSample sampleData) : base(sampleData)
        {
        }

        internal AndroidAudioFilePlayer() : base()
        {
        }

        public override bool loadAudioFile(string filepath, float speed = 1, int semitoneTranspose = 0)
        {          
            MediaPlayer mp = null;
            try
            {
                mp = new MediaPlayer();
                mp.SetDataSource(filepath);
                mp.Prepare();
                // Starts the new player at the last position set through PositionInMs, or 0 if
                // none was set.
                mp.SeekTo(Convert.ToInt32(_positionInMs));
                mp.PlaybackParams = mp.PlaybackParams.SetSpeed(speed);
                // Setting a nonzero speed can start playback; loading alone should not play.
                if (mp.IsPlaying) mp.Pause();
                // The old player is released only after the new one is ready; on failure the old
                // one stays in use.
                player?.Release();
                player = mp;
                return true;
            }
            catch (Exception)
            {
                mp?.Release();
                return false;
            }
        }

        public override bool isPlaying()
        {
            // Exceptions from the player, such as calls made in an invalid state, count as not
            // playing.
            try
            {
                if (player != null)
                {
                    return player.IsPlaying;
                };
            }
            catch (Exception) { };
            
            return false;
        }

        public void stop()
        {
            player?.Stop();
        }

        public override void pause()
        {
            if (isPlaying()) player?.Pause();
        }

        public override void start()
        {
            if (!isPlaying()) player?.Start();
        }
        #endregion

        public override void reset()
        {
            // Only rewinds; a playing file keeps playing from the start.
            player?.SeekTo(0);
        }

        public override void dispose()
        {
            player?.Release();
            // Cleared so that later calls do nothing and position reads use the stored value.
            player = null;
        }

        #endregion
    }
}
