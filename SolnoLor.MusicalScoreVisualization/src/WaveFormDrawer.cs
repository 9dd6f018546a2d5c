/*
 * Declares a class constructed from an array of 16-bit sample values, with no members beyond that
 * constructor.
 */
using SolnoLor.MusicalScore.Graphical.Rendering;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScoreVisualization
{
    public class WaveFormDrawer
    {
        public WaveFormDrawer(short[] samples)
        {
        }
    }
}
