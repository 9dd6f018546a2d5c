/*
 * Animates a ProgressBar between two values: on each frame Android passes an interpolated time,
 * and the bar's Progress is set to that point between from and to.
 */
using System;
using System.Linq;

using Android.Widget;

namespace TelvaLia.Gui.Util
{
	// Instance of the class to create partwise progress bar increase
	public class ProgressBarAnimation : Android.Views.Animations.Animation
	{
		private Android.Widget.ProgressBar progressBar;
		private float from;
		private float to;

		public ProgressBarAnimation(ProgressBar progressBar, float from, float to)
		{
			this.progressBar = progressBar;
			this.from = from;
			this.to = to;
		}

		protected override void ApplyTransformation(float interpolatedTime, Android.Views.Animations.Transformation t)
		{
			base.ApplyTransformation(interpolatedTime, t);
			// Example: from 20, to 80 and interpolatedTime 0.5 give 20 + 60 * 0.5 = 50; the int
			// cast truncates, so 50.9 would show as 50.
			float value = from + (to - from) * interpolatedTime;
			progressBar.Progress = (int)value;
		}
	}
}
