using System;
using Android.Content;
using Android.Content.Res;
using AndroidCommons.FluidSynth.Settings;
using AndroidCommons.FluidSynth.Synth;

namespace AndroidCommons.FluidSynth
{
	public class FluidSynthWrapper 
        : IDisposable
    {
        public FluidSettings FluidSettings { get; set; }
        public AndroidCommons.FluidSynth.Synth.FluidSynth FluidSynth { get; set; }

		SoundFontLoader _soundFontLoader { get; set; }

		bool _initialized = false;

		Intent _headphonePlugIntent;

		public FluidSynthWrapper (Context context)
		{
			init (context);

			var headphoneStateReceiver = new HeadphoneStateReceiver ();
			headphoneStateReceiver.OnStateChangeEvent += reinit;

			// Registration returns the current sticky intent, or null if none has been sent yet.
			_headphonePlugIntent = context.RegisterReceiver(headphoneStateReceiver, new IntentFilter ("android.intent.action.HEADSET_PLUG"));
		}

		/*
		 * Called at app start and when activity is getting visible again.
		 */
		public void init(Context context)
		{
			// Only one synth, settings object and loader exist per initialized cycle. Calling init
			// again before Dispose has no effect.
			if (!_initialized) { 
				FluidSettings = new FluidSettings ();
				FluidSynth = new AndroidCommons.FluidSynth.Synth.FluidSynth (FluidSettings);
				_soundFontLoader = new SoundFontLoader (FluidSettings, context.Assets);

				FluidSynth.addSoundFontLoader (_soundFontLoader);

				_initialized = true;
			}
		}

		/*
		 * Fluid synth audio driver should be restarted because sound routing has changed.
		 */
		public void reinit()
		{
			// Only the audio driver is rebuilt. The synth and its loaded soundfonts stay as they
			// are.
			if (_initialized) { 
				FluidSynth.resetDriver ();
			}
		}

		/*
		 * Called when activity is not visible anymore. Release all resources.
		 */
		public void Dispose()
		{
			if (_initialized) {
                // Disposal order is synth first, then settings, then loader. The receiver
                // registered in the constructor stays registered, and only the returned intent is
                // disposed.
                FluidSynth.Dispose();
                FluidSettings.Dispose();
                _soundFontLoader.Dispose();

				_initialized = false;

				// _headphonePlugIntent is null when no sticky broadcast existed at registration.
				_headphonePlugIntent?.Dispose ();
			}
		}


	}
}
