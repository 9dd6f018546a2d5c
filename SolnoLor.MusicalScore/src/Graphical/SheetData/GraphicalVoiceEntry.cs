using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.SheetData
{
    /// <summary>
    /// this is used in the graphical package for rendering and additional calculations. here are some extra properties for rendering.
    /// </summary>
    public abstract class GraphicalVoiceEntry : GraphicalObject
    {
        /// <summary>
        /// Groups the drawn notes of one voice entry within a staff entry.
        /// </summary>
        public VoiceEntry ParentVoiceEntry { get; }
        public GraphicalStaffEntry ParentStaffEntry { get; }
        
        /// <summary>
        /// also contains graceNotes
        /// </summary>
        public List<GraphicalNote> Notes { get; }
        public List<global::MusicalScore.VoiceData.Articulation> Articulations { get; }
        public Fraction RelInMeasureTimestamp { get; set; }

        /// <summary>
        /// parentStaffEntry must be non-null, because the bounding box hangs under its
        /// PositionAndShape. Notes starts empty and is filled by GraphicalNote's ParentVoiceEntry
        /// setter.
        /// </summary>
        protected GraphicalVoiceEntry(VoiceEntry parentVoiceEntry, GraphicalStaffEntry parentStaffEntry) {
            ParentVoiceEntry = parentVoiceEntry;
            ParentStaffEntry = parentStaffEntry;
            PositionAndShape = new BoundingBox(this, parentStaffEntry.PositionAndShape, false);
            RelInMeasureTimestamp = parentVoiceEntry.Timestamp;
            Notes = new List<GraphicalNote>();
            // This holds the source entry's list itself, so changes made through either side are
            // seen by both.
            Articulations = parentVoiceEntry.Articulations;
        }
    }
}
