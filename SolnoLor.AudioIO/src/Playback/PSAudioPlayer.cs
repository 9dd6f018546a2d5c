/*
 * Forwards every playback call to one injected ISoundPlayer, adding only a conversion between a
 * linear 0–1 volume and the player's integer volume scale.
 */
using SolnoLor.Common.Interfaces;
using System;

namespace SolnoLor.AudioIO.Playback
{
    public class PSAudioPlayer : IAudioFilePlayer
    {
        private ISoundPlayer _player;

        public PSAudioPlayer(ISoundPlayer player)
        {
            _player = player;
        }

        public void OpenAudioFile(String filepath)
        {
            _player.OpenAudioFile(filepath);
        }

        public void CloseAudioFile()
        {
            _player.Dispose();
        }

        public void start()
        {
            _player.play(false);
        }

        public void pause()
        {
            _player.pause();
        }

        public void reset()
        {
            // Rewinds through the raw CurrentPosition rather than the seconds-based property.
            _player.CurrentPosition = 0;
        }

        /// <summary>
        /// Playback position, in seconds.
        /// </summary>
        public float PositionInSeconds
        {
            get
            {
                return _player.CurrentPositionInSeconds;
            }
            set
            {
                _player.CurrentPositionInSeconds = value;
            }
        }


        /// <summary>
        /// Volume in linear scale 0.0f-1.0f
        /// </summary>
        public float Volume
        {
            get
            {
                // Shifts the player's volume up by 10000 and scales it down, so -10000 reads as 0
                // and 0 reads as 1; for example -5000 gives 0.5.
                return (_player.Volume + 10000) / 10000.0f;
            }

            // Inverse of the getter: 0.5 becomes 0.5 * 10000 - 10000 = -5000, and the int cast
            // truncates any fraction toward zero.
            set
            {
                _player.Volume = (int)(value * 10000.0f - 10000.0f);   // dynamically controls volume according to linear scale
            }
        }
    }
}
