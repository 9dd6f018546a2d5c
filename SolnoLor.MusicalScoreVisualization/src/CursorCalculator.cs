/*
 * Holds the graphical sheet given at construction and a fixed margin of 10 for subclasses.
 */
using SolnoLor.MusicalScore.Graphical.SheetData;

namespace SolnoLor.MusicalScoreVisualization
{
	public class CursorCalculator
	{
		protected GraphicalMusicSheet sheet;
		protected const float margin = 10;
		public CursorCalculator(GraphicalMusicSheet sheet)
		{
			this.sheet = sheet;
		}
	}
}
