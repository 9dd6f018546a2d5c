/*
 * Wraps a sound player so that it reports its position from an audio input's byte buffer. Every
 * setter and every play, pause and stop call is ignored. Frequency, volume, bit depth and buffer
 * length are read from the wrapped player.
 */
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioIO.Playback
{
    public class VoidClockingSoundPlayer : ClockingSoundPlayer
    {
        private ISoundPlayer player;
        private IAudioInput audioInput;

        public VoidClockingSoundPlayer(ISoundPlayer player, int sampleTickSize)
            : base(player, sampleTickSize)
        {
            this.player = player;
        }

        public override int Frequency
        {
            get
            {
                return player.Frequency;
            }

            set
            {
            }
        }

        public override int Volume
        {
            get
            {
                return player.Volume;
            }

            set
            {
            }
        }

        public override int CurrentPosition
        {
            get
            {
                // audioInput stays null until initialize is called, so initialize must run before
                // this property is read.
                return (int)this.audioInput.getByteBufferPosition();
            }

            set
            {
            }
        }

        public override int BitsPerSample
        {
            get
            {
                return player.BitsPerSample;
            }
        }

        public override int BufferLengthInBytes
        {
            get
            {
                return player.BufferLengthInBytes;
            }
        }

        public override void play(bool loop)
        {
        }

        public override void pause()
        {
        }

        public override void stop()
        {
        }

        /// <summary>
        /// Disposes only the wrapped player; the base class Dispose is not called.
        /// </summary>
        public override void Dispose()
        {
            if (this.player != null)
            {
                this.player.Dispose();
            }
        }

        public void initialize(IAudioInput audioInput)
        {
            this.audioInput = audioInput;
        }

    }
}
