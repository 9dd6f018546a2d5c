// Stand-in for Android.Views.Animations.Animation and Transformation (Mono.Android): a started animation is
// stepped on the UI thread about every 40 ms with the fraction of its duration that has passed (linear), and
// ends (AnimationEnd) when the duration is over, when it is cancelled, or when its view clears it.
using System;
using System.Threading;
using Android.OS;

namespace Android.Views.Animations
{
    public class Transformation : Java.Lang.Object
    {
        public float Alpha { get; set; } = 1;
    }

    public abstract class Animation : Java.Lang.Object
    {
        private Timer _timer;
        private DateTime _start;
        private bool _ended = true;

        public class AnimationEndEventArgs : EventArgs
        {
            public AnimationEndEventArgs(Animation animation) { Animation = animation; }
            public Animation Animation { get; }
        }

        public long Duration { get; set; }
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;

        protected virtual void ApplyTransformation(float interpolatedTime, Transformation t) { }

        internal void Start(View view)
        {
            _start = DateTime.UtcNow;
            _ended = false;
            Step();
            _timer = new Timer(_ => Handler.Main.Post(Step), null, 40, 40);
        }

        private void Step()
        {
            if (_ended) return;
            float fraction = Duration <= 0 ? 1 : (float)Math.Min(1, (DateTime.UtcNow - _start).TotalMilliseconds / Duration);
            ApplyTransformation(fraction, new Transformation());
            if (fraction >= 1) End();
        }

        public void Cancel()
        {
            if (!_ended) End();
        }

        private void End()
        {
            _ended = true;
            _timer?.Dispose();
            _timer = null;
            AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
        }
    }
}
