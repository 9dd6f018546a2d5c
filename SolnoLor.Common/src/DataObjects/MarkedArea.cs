/*
 * Marks a labelled stretch of a score between two fraction positions and gives it an integer
 * render style; all four values are plain fields behind get/set properties.
 */
using SolnoLor.Common.Interfaces;

namespace SolnoLor.Common.DataObjects
{
	/// <summary>
	/// Marked Area that is only stored in Android.
	/// </summary>
	public class MarkedArea : IMarkedArea
	{
		private Fraction start;
		private Fraction end;
		private string label;
		private int renderStyle;

		public MarkedArea(Fraction startPosition, Fraction endPosition, string label, int renderStyle)
		{
			// The given Fraction instances are stored by reference, so a later add or sub on them
			// also moves the area.
			start = startPosition;
			end = endPosition;
			this.label = label;
			this.renderStyle = renderStyle;
		}

		public Fraction Start
		{
			get
			{
				return start;
			}
			set
			{
				start = value;
			}
		}

		public Fraction End
		{
			get
			{
				return end;
			}
			set
			{
				end = value;
			}
		}

		public string Label
		{
			get
			{
				return label;
			}
			set
			{
				label = value;
			}
		}

		public int RenderStyle
		{
			get
			{
				return renderStyle;
			}
			set
			{
				renderStyle = value;
			}
		}
	}
}
