using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using SolnoLor.Common.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical.Lyrics
{
    /// <summary>
    /// One lyric syllable placed as a label under its staff entry.
    /// </summary>
    public class GraphicalLyricEntry
    {


        public GraphicalLyricEntry(LyricsEntry lyricsEntry, GraphicalStaffEntry graphicalStaffEntry, float lyricsHeight, float staffHeight)
        {
            GetLyricsEntry = lyricsEntry;
            StaffEntryParent = graphicalStaffEntry;
            // The label text is aligned left-bottom, but the sheet label is centered at the bottom
            // on the staff entry.
            GraphicalLabel = new GraphicalSheetLabel(new Label(lyricsEntry.Text, TextAlignment.LeftBottom, Fonts.Kokila), lyricsHeight,
                                                                   TextAlignment.CenterBottom, graphicalStaffEntry.PositionAndShape);
            // Offsets the label down by staffHeight from the staff entry origin, which is below
            // the staff.
            GraphicalLabel.PositionAndShape.RelativePosition = new PointF_2D(0, staffHeight);
        }


        /// <summary>
        /// The underlying lyrics entry.
        /// </summary>
        public LyricsEntry GetLyricsEntry { get; }

        /// <summary>
        /// The graphical lyric word the entry belongs to.
        /// </summary>
        public GraphicalLyricWord ParentLyricWord { get; set; }

        /// <summary>
        /// The graphical label for the lyrics entry.
        /// </summary>
        public GraphicalSheetLabel GraphicalLabel { get; set; }

        /// <summary>
        /// The GraphicalStaffEntry the lyrics entries belongs to.
        /// </summary>
        public GraphicalStaffEntry StaffEntryParent { get; set; }
    }
}
