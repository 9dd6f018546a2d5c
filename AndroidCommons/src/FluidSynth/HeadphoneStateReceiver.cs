/*
 * Raises OnStateChangeEvent when the headset plug state reported in a broadcast differs from the
 * last state seen.
 */
using Android.Content;

namespace AndroidCommons.FluidSynth
{
	[BroadcastReceiver (Enabled = true)]
	class HeadphoneStateReceiver : BroadcastReceiver
	{
		HeadphoneState lastState;
		bool initialized = false;

		public delegate void StateChangeHandler();
		public event StateChangeHandler OnStateChangeEvent;

		public override void OnReceive(Context context, Intent intent)
		{
			var state = (HeadphoneState)intent.GetIntExtra ("state", -1);

			// The first broadcast only records the starting state, so the sticky broadcast
			// delivered at registration raises no event.
			if (!initialized) {
				initialized = true;
				lastState = state;
				return;
			}

			if (state != lastState && state != HeadphoneState.Unknown) {
				lastState = state;
				OnStateChangeEvent?.Invoke ();
			}
		}
	}
}
