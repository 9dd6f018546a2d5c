/*
 * Pairs two graphical sheet labels, one for the comment and one for its settings, both fixed by
 * the constructor and read-only afterwards.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.VoiceData.Expressions;

namespace SolnoLor.MusicalScore
{
    public class GraphicalComment
    {
        public GraphicalSheetLabel label { get; } = null;
        public GraphicalSheetLabel settings { get; } = null;

        public GraphicalComment(GraphicalSheetLabel label, GraphicalSheetLabel settingsLabel)
        {
            this.label = label;
            this.settings = settingsLabel;
        }
    }
}
