/*
 * Adapts a multi-file audio player to the instrument interface, so a sample track appears as an
 * instrument whose only live state is the player's volume. Most properties are fixed values, while
 * Audible, Mute and Volume read the player's volume and setInstrumentParameter writes it. Turning
 * audibility off stores the current volume, so turning it back on restores it.
 */
using System;
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Enums;
using GalmeTix.Helpers;

namespace SolnoLor.MusicalScore
{
    public class SampleInstrument : IInstrument, IDisposable
    {
        protected IMultiAudioFilePlayer player;
        protected bool _muted = false;
        /// <summary>
        /// The volume restored when Audible is set to true. It is 0.5 until audibility is first
        /// turned off.
        /// </summary>
        protected float _cachedVolume = 0.5f;

		public SampleInstrument(IMultiAudioFilePlayer player)
            : base()
		{
			this.player = player;
		}

        public int Id => -9999;

        public bool Audible => player.Volume > 0;

        public bool Solo => false;

        /// <summary>
        /// Both Audible and Mute follow the player volume, so setting MidiVolume to 0 also reports
        /// the track as muted.
        /// </summary>
        public bool Mute => player.Volume == 0;

        public bool Visible => false;

        public bool Highlight => false;

        public bool Following => false;

        public bool PitchMonitor => false;

        public string Name => "Sample Track";

        public float Volume => player.Volume;

        public int Transpose => 0;

        public int SourceGivenTranspose => 0;

        public MidiInstrument MidiInstrumentId => MidiInstrument.SampleTrack;

        public TransposingInstrument NotateFor => TransposingInstrument.Original;

        public InstrumentParameterChangedDelegate InstrumentParameterChanged
		{
			get;
			set;
		}

        public void Dispose()
        {
        }

        public void setInstrumentParameter(InstrumentParameters parameter, object value)
        {
            switch (parameter)
            {
                case InstrumentParameters.Audible:
                    // The value is parsed from its string form. For example, setting Audible to
                    // false at volume 0.8 stores 0.8 and sets 0, and setting it to true then
                    // restores 0.8. A second false in a row stores 0.
                    if (bool.Parse(value.ToString()))
                    {
                        player.Volume = _cachedVolume;
                    }
                    else
                    {
                        _cachedVolume = player.Volume;
                        player.Volume = 0f;
                    }
                    break;
                case InstrumentParameters.MidiVolume:
                    // This sets the volume directly without updating the stored value. Parameters
                    // other than these two are ignored.
                    player.Volume = Single.Parse(value.ToString());
                    break;
            }
        }
    }
}
