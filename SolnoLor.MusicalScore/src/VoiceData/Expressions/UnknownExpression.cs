/*
 * Holds a text expression with its label, placement, staff number and text alignment; the label
 * and alignment are fixed once the object is constructed.
 */
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.Common.Enums;

namespace SolnoLor.MusicalScore.VoiceData.Expressions
{
	public class UnknownExpression : AbstractExpression
	{
		/// <summary>
		/// Defaults the alignment to LeftTop.
		/// </summary>
		public UnknownExpression(string label, PlacementEnum placementEnum, int staffNumber) : this(label, placementEnum, TextAlignment.LeftTop, staffNumber)
		{
			
		}
		public UnknownExpression(string label, PlacementEnum placementEnum, TextAlignment textAlignment, int staffNumber)
		{
			Label = label;
			Placement = placementEnum;
			StaffNumber = staffNumber;
			TextAlignment = textAlignment;
		}
		public string Label { get; }

		public PlacementEnum Placement { get; set; }

		public int StaffNumber { get; set; }

		public TextAlignment TextAlignment { get; }
	}

}
