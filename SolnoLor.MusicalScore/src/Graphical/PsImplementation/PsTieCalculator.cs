/*
 * Builds graphical ties and computes the four Bezier points of each arc. CreateGraphicalTie wraps
 * a tie. When start and end are adjacent entries packed tightly in one measure, it also adds a
 * ghost object after the start note head to reserve horizontal room. calculateGraphicalTie then
 * picks start and end X from measure, staff entry and note offsets, handling the two halves of a
 * tie broken across systems. It hands these to the placement logic, which picks a direction from
 * stem, chord position or voice linking. calculateTieBezierPoints finally sizes the arc from its
 * width and the engraving rules, and clears the ghost object created earlier.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using static System.Math;
using SolnoLor.RenderingCommon.Graphical;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public class PsTieCalculator
    {
        /// <summary>
        /// Supplies every size used here: ghost widths, space thresholds, tie height limits,
        /// interpolation terms and vertical offset factor.
        /// </summary>
        private readonly EngravingRules _rules;
        private readonly List<GraphicalStaffEntry> _staffEntriesWithGraphicalTies = new List<GraphicalStaffEntry>();
        public PsTieCalculator(EngravingRules rules, List<GraphicalStaffEntry> staffEntriesWithGraphicalTies)
        {
            _rules = rules;
            _staffEntriesWithGraphicalTies = staffEntriesWithGraphicalTies;
        }

        /// <summary>
        /// The returned tie has no curve yet; calculateGraphicalTie fills its Bezier points later.
        /// </summary>
        public GraphicalTie CreateGraphicalTie(Tie tie, GraphicalStaffEntry startGse, GraphicalStaffEntry endGse, GraphicalNote startNote, GraphicalNote endNote)
        {
            var gt = new GraphicalTie(tie, startNote, endNote);
            // The ghost object only changes spacing; it does not affect the returned tie.
            if (tieGhostObjectIsNeeded(startGse, endGse))
            {
                var graphicalNote = (PsGraphicalNote)startNote;
                // Scales with note length in sixteenths, e.g. a quarter (0.25 / 0.0625 = 4) gets
                // four ghost widths. A thirty-second (0.5 units) is raised to one ghost width by
                // Max.
                var width = Max(_rules.TieGhostObjectWidth, startNote.GraphicalNoteLength.RealValue / 0.0625f * _rules.TieGhostObjectWidth);
                var tieGhostObject = new TieGhostObject(graphicalNote.NoteHead);
                // Setting both the right border and right margin lets the ghost widen the occupied
                // area of the note head.
                tieGhostObject.PositionAndShape.BorderRight = width;
                tieGhostObject.PositionAndShape.BorderMarginRight = width;
                // Puts the ghost directly to the right of the note head's right edge, on the
                // head's vertical baseline.
                tieGhostObject.PositionAndShape.RelativePosition = new PointF_2D(graphicalNote.NoteHead.PositionAndShape.BorderRight, 0);
                // Recomputes the staff entry's box so the added ghost width takes part in later
                // spacing.
                graphicalNote.ParentStaffEntry.PositionAndShape.calculateBoundingBox();
            }
            return gt;
        }

        /// <summary>
        /// tieIsAtSystemBreak selects between a whole tie in one system and one half of a tie split
        /// across systems. For the half that begins a system, tie.EndNote must be set.
        /// </summary>
        public void calculateGraphicalTie(GraphicalTie tie, bool tieIsAtSystemBreak)
        {
            if (!tieIsAtSystemBreak)
            {
                var staffEntry = (PsStaffEntry)tie.StartNote.ParentStaffEntry;
                var measurePos1 = tie.StartNote.ParentStaffEntry.ParentMeasure.PositionAndShape;
                // X is summed from the measure's, the staff entry's and the note's relative
                // positions, giving a value in the frame that the measure positions share. Both
                // notes use that frame, so endX - startX is the tie's length.
                var startX = measurePos1.RelativePosition.X + tie.StartNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                             tie.StartNote.PositionAndShape.RelativePosition.X;

                var measurePos2 = tie.EndNote.ParentStaffEntry.ParentMeasure.PositionAndShape;
                var endX = measurePos2.RelativePosition.X + tie.EndNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                           tie.EndNote.PositionAndShape.RelativePosition.X;
                var startY = tie.StartNote.PositionAndShape.RelativePosition.Y;

                calculateCurvePlacementFromVoiceType(tie, staffEntry, startX, endX, startY, false);
            }
            else {
                // First half of a broken tie: it runs from the start note to the end of its
                // measure.
                if (tie.EndNote == null)
                {
                    var staffEntry = (PsStaffEntry)tie.StartNote.ParentStaffEntry;
                    var measurePos = tie.StartNote.ParentStaffEntry.ParentMeasure.PositionAndShape;
                    var startX = measurePos.RelativePosition.X + tie.StartNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                                 tie.StartNote.PositionAndShape.RelativePosition.X;
                    var startY = tie.StartNote.PositionAndShape.RelativePosition.Y;
                    // Right edge of the start note's measure, so the arc ends at the measure's
                    // end.
                    var endX = measurePos.RelativePosition.X + measurePos.Size.Width;

                    calculateCurvePlacementFromVoiceType(tie, staffEntry, startX, endX, startY, true);

                }
                else { //tieSplit is true
                    // Second half of a broken tie: the arc is placed from the end note's staff
                    // entry and Y position.
                    var staffEntry = (PsStaffEntry)tie.EndNote.ParentStaffEntry;
                    var measurePos2 = tie.EndNote.ParentStaffEntry.ParentMeasure.PositionAndShape;
                    var endX = measurePos2.RelativePosition.X + tie.EndNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                               tie.EndNote.PositionAndShape.RelativePosition.X;
                    var startY = tie.EndNote.PositionAndShape.RelativePosition.Y;

                    //start is not absolute position of the tie start note since start is before the note in this case -> measure.beginInstructionswith is used instead
                    var startX = tie.EndNote.ParentStaffEntry.ParentMeasure.beginInstructionsWidth;
                    calculateCurvePlacementFromVoiceType(tie, staffEntry, startX, endX, startY, true);
                }
            }
        }

        /// <summary>
        /// True only when both notes sit in the same measure, are consecutive in its staffEntries
        /// list, and the start's right border and the end's absolute left border are each within
        /// MinimumNeededXspaceForTieGhostObject. A missing parent measure gives false.
        /// </summary>
        private bool tieGhostObjectIsNeeded(GraphicalStaffEntry start, GraphicalStaffEntry end)
        {
            //tie start and end are in the same measure
            if (start.ParentMeasure != null && end.ParentMeasure != null)
            {
                // Ties spanning measures never get a ghost object.
                if (start.ParentMeasure != end.ParentMeasure)
                {
                    return false;
                }
                var graphicalMeasure = start.ParentMeasure;
                //tie start and end staffentries are directly neighbours
                //AND tie start and end staffentries are really close
                if (graphicalMeasure.staffEntries.IndexOf(end) - graphicalMeasure.staffEntries.IndexOf(start) == 1 &&
                    start.PositionAndShape.BorderRight <= _rules.MinimumNeededXspaceForTieGhostObject && Abs(end.PositionAndShape.BorderLeft) <= _rules.MinimumNeededXspaceForTieGhostObject)
                {
                    // E.g. entries at indices 3 and 4 with borders both under the threshold
                    // qualify; indices 3 and 5 do not.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses a StemEnum and a multi-voice flag for calculateTieBezierPoints, which turns them
        /// into the arc side. A single-voice measure uses the stem direction or the chord position.
        /// A multi-voice measure looks at how many voice entries the note's staff entry holds and
        /// at voice linking.
        /// </summary>
        private void calculateCurvePlacementFromVoiceType(GraphicalTie graphicalTie, PsStaffEntry staffEntry, float startX,float endX, float startY, bool tieSplit)
        {
            // Whichever note exists decides whether the measure has multiple voices; the start
            // note wins when both exist.
            var multipleVoiceMeasure = false;
            if (graphicalTie.StartNote != null)
            {
                multipleVoiceMeasure = graphicalTie.StartNote.ParentStaffEntry.ParentMeasure.hasMultipleVoices();
            }
            else if (graphicalTie.EndNote != null)
            {
                multipleVoiceMeasure = graphicalTie.EndNote.ParentStaffEntry.ParentMeasure.hasMultipleVoices();
            }

            // With a single voice, the arc side comes from the stem, or from the chord layout when
            // the staff entry has several ties.
            if (!multipleVoiceMeasure)//no multi voice, normal case or linked
            {
                if (graphicalTie.StartNote != null)
                {
                    // Count is that of the staff entry passed in, the start note's for whole ties.
                    if (staffEntry.GraphicalTies.Count == 1){
                        var stem = ((PsGraphicalNote)graphicalTie.StartNote).NoteStem;
                        if (stem != null)
                        {
                            calculateTieBezierPoints(graphicalTie, startX, endX, startY, stem.Direction, false, tieSplit);
                        }
                        else
                        {
                            // Without a stem the note's relative Y decides: above 2 gives StemUp,
                            // otherwise StemDown.
                            var direction = graphicalTie.StartNote.PositionAndShape.RelativePosition.Y > 2f ? StemEnum.StemUp : StemEnum.StemDown;
                            calculateTieBezierPoints(graphicalTie, startX, endX, startY, direction, false, tieSplit);
                        }
                    }else{
                        //tie is in chord
                        var placements = calculateChordTiePlacement(staffEntry);
                        // placements has one entry per tie in GraphicalTies, so this index selects
                        // this tie's placement; a tie not in the list gets no curve.
                        var index = staffEntry.GraphicalTies.IndexOf(graphicalTie);
                        if (index >= 0)
                        {
                            // Above is sent as StemDown because, with multipleVoice false,
                            // StemDown is the direction that flips the arc toward smaller Y.
                            if (placements[index] == PlacementEnum.Above)
                            {
                                calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemDown, false, tieSplit);
                            }
                            else
                            {
                                calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemUp, false, tieSplit);
                            }
                        }
                    }
                }else if (graphicalTie.EndNote != null)
                {
                    // Reached only when there is no start note, so the end note supplies stem and
                    // fallback position.
                    if (staffEntry.GraphicalTies.Count == 1){
                        var stem = ((PsGraphicalNote)graphicalTie.EndNote).NoteStem;
                        if (stem != null)
                        {
                            calculateTieBezierPoints(graphicalTie, startX, endX, startY, stem.Direction, false, tieSplit);
                        }
                        else
                        {
                            var direction = graphicalTie.EndNote.PositionAndShape.RelativePosition.Y > 2f ? StemEnum.StemUp : StemEnum.StemDown;
                            calculateTieBezierPoints(graphicalTie, startX, endX, startY, direction, false, tieSplit);
                        }
                    }else{
                        // tie is in chord
                        var placements = calculateChordTiePlacement(staffEntry);
                        var index = staffEntry.GraphicalTies.IndexOf(graphicalTie);
                        if (index >= 0)
                        {
                            if (placements[index] == PlacementEnum.Above)
                            {
                                calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemDown, false, tieSplit);
                            }
                            else
                            {
                                calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemUp, false, tieSplit);
                            }
                        }
                    }
                }
            }
            else //multi voice, either unlinked multi voices or linked multi voices
            {
                // Uses the start note when present, else the end note, as the source of voice and
                // stem data.
                var graphicalNote = graphicalTie.StartNote;
                if (graphicalNote == null)
                {
                    graphicalNote = graphicalTie.EndNote;
                }
                // Climbs from the graphical voice entry to its model voice entry and then to its
                // voice; the voice may be null and is checked before use.
                var parentVoice = graphicalNote.ParentVoiceEntry.ParentVoiceEntry.ParentVoice;
                var isStartMeasure = true;
                // isStartMeasure stays true only when every present note's staff entry holds at
                // most one graphical voice entry.
                if (graphicalTie.StartNote != null && graphicalTie.StartNote.ParentStaffEntry.GraphicalVoiceEntries.Count > 1)
                {
                    isStartMeasure = false;
                }
                if (graphicalTie.EndNote != null && graphicalTie.EndNote.ParentStaffEntry.GraphicalVoiceEntries.Count > 1)
                {
                    isStartMeasure = false;
                }
                // Treated like the single-voice case: stem direction or the Y > 2 fallback, with
                // multipleVoice false.
                if (isStartMeasure)//first voiceentry in the measure (for unlinked stems) or linked voice entry that isn't added to temporary list yet
                {
                    StemEnum sDir;
                    if (((PsGraphicalNote)graphicalNote).NoteStem != null)
                    {
                        sDir = ((PsGraphicalNote)graphicalNote).NoteStem.Direction;
                    }
                    else {
                        sDir = graphicalNote.PositionAndShape.RelativePosition.Y > 2f ? StemEnum.StemUp : StemEnum.StemDown;
                    }
                    calculateTieBezierPoints(graphicalTie, startX, endX, startY, sDir, false, tieSplit);
                }
                else
                {
                    //measure has multiple voices but no unlinked stem is present
                    if (parentVoice != null && parentVoice.GetType() == typeof(LinkedVoice))
                    { //linked measure

                        // With multipleVoice true, StemDown keeps m_height positive, so the arc
                        // bulges toward larger Y.
                        calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemDown, true, tieSplit);

                    }
                    else
                    {

                        //unlinked
                        if (graphicalNote.SourceNote.ParentStaffEntry.Link == null)
                        {
                            //multi voice unlinked with stems pointing downwards -> handle as voice with only one staffentry
                            calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemUp, true, tieSplit);
                        }
                        else
                        { //linked, don't use stem direction (they all point up) -> special linking handling
                            // The start note's staff entry decides whether its voice entry belongs
                            // to a linked voice entry. Such voices get StemUp, which with
                            // multipleVoice true flips the arc; the others get StemDown.
                            if (graphicalTie.StartNote != null)
                            {
                                if (((PsStaffEntry)graphicalTie.StartNote.ParentStaffEntry).isVoiceEntryPartOfLinkedVoiceEntry(
                                    graphicalTie.StartNote.SourceNote.ParentVoiceEntry))
                                {
                                    //first voice that belongs to linked voice(right staff in piano)
                                    calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemUp, true, tieSplit);
                                }
                                else
                                {
                                    //second voice that belongs to linked voice (left staff in piano)
                                    calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemDown, true, tieSplit);
                                }
                            }
                            else if (graphicalTie.EndNote != null)
                            {
                                if (((PsStaffEntry)graphicalTie.EndNote.ParentStaffEntry).isVoiceEntryPartOfLinkedVoiceEntry(
                                    graphicalTie.EndNote.SourceNote.ParentVoiceEntry))
                                {
                                    //first voice that belongs to linked voice(right staff in piano)
                                    calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemUp, true, tieSplit);
                                }
                                else
                                {
                                    //second voice that belongs to linked voice (left staff in piano)
                                    calculateTieBezierPoints(graphicalTie, startX, endX, startY, StemEnum.StemDown, true, tieSplit);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each tie of a chord a side. The first tie is always Below and the last Above. A
        /// middle tie goes Above when its note lies within 1 unit of Y of the previous tie's note,
        /// else Below. E.g. three ties give [Below, ?, Above].
        /// </summary>
        private List<PlacementEnum> calculateChordTiePlacement(PsStaffEntry staffEntry)
        {
            var result = new List<PlacementEnum>();
            var count = staffEntry.GraphicalTies.Count;

            for (var idx = 0; idx < count; idx++)
            {
                if (idx == 0)
                {
                    result.Add(PlacementEnum.Below);
                }
                else if (idx == count - 1)
                {
                    result.Add(PlacementEnum.Above);
                }
                else
                {
                    // Start notes are compared first; the end notes are used only when either
                    // start note is missing.
                    var left = staffEntry.GraphicalTies[idx - 1].StartNote;
                    var right = staffEntry.GraphicalTies[idx].StartNote;
                    if (left != null && right != null)
                    {
                        // Notes closer than one unit vertically are treated as adjacent, and the
                        // later tie goes Above.
                        if (Abs(left.PositionAndShape.RelativePosition.Y - right.PositionAndShape.RelativePosition.Y) < 1)
                        {
                            result.Add(PlacementEnum.Above);
                        }
                        else
                        {
                            result.Add(PlacementEnum.Below);
                        }
                    }
                    else
                    {
                        left = staffEntry.GraphicalTies[idx - 1].EndNote;
                        right = staffEntry.GraphicalTies[idx].EndNote;
                        if (left != null && right != null)
                        {
                            if (Abs(left.PositionAndShape.RelativePosition.Y - right.PositionAndShape.RelativePosition.Y) < 1)
                            {
                                result.Add(PlacementEnum.Above);
                            }
                            else
                            {
                                result.Add(PlacementEnum.Below);
                            }
                        }
                        else
                        {
                            // With neither pair complete there is nothing to compare, so the tie
                            // defaults to Above.
                            result.Add(PlacementEnum.Above);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the four Bezier points: both end points lie on the adjusted startY, and the two
        /// inner control points are offset by height in X and m_height in Y. The sign of m_height
        /// picks the bulge side; in multi-voice mode StemUp flips it, in single-voice mode StemDown
        /// does.
        /// </summary>
        private void calculateTieBezierPoints(GraphicalTie tie, float startX, float endX, float startY, StemEnum stemDirection, bool multipleVoice, bool tieSplit)
        {
            PsGraphicalNote startNote = null;
            PsGraphicalNote endNote = null;
            if (tie.StartNote != null)
            {
                startNote = (PsGraphicalNote)tie.StartNote;
            }
            if (tie.EndNote != null)
            {
                endNote = (PsGraphicalNote)tie.EndNote;
            }

            // Moves the start from the note's origin to the right edge of its head.
            if (startNote != null)
            {
                startX += startNote.NoteHead.PositionAndShape.BorderRight;
                var tgo = startNote.NoteHead.TieGhostObjectChild;
                if (tgo != null)
                {
                    // The tie now accounts for the head's spacing, so the ghost object made in
                    // CreateGraphicalTie is detached from the head.
                    startNote.NoteHead.TieGhostObjectChild = null;
                }
            }
            // The end note's head left border is applied unless this is a split tie that still has
            // a start note.
            if ((startNote == null || !tieSplit) && endNote != null)
            {
                endX += endNote.NoteHead.PositionAndShape.BorderLeft;
            }

            var width = endX - startX;
            // Linear in width, clamped to [TieHeightMinimum, TieHeightMaximum].
            var m_height = Max(_rules.TieHeightMinimum, Min(_rules.TieHeightMaximum, _rules.TieHeightInterpolationD + width * _rules.TieHeightInterpolationK));
            // Horizontal inset of the inner control points, taken before any sign flip so it stays
            // positive.
            var height = m_height * 2.25f;

            if (multipleVoice)
            {
                // Multi-voice uses the inverse mapping: StemUp moves startY down by the head
                // height times the offset factor and negates m_height.
                if (stemDirection == StemEnum.StemUp)
                { //voice with stems down belongs to staff 1 
                    if (startNote != null)
                    {
                        startY -= startNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                    else if (endNote != null)
                    {
                        startY -= endNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                    // A negative m_height puts the control points at smaller Y than the ends.
                    m_height *= -1;
                }
                else
                { //stem_up stuff
                    if (startNote != null)
                    {
                        startY += startNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                    else if (endNote != null)
                    {
                        startY += endNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                }
            }
            else
            {
                // Single voice: StemDown moves the ends toward smaller Y and flips the arc the
                // same way; StemUp shifts to larger Y and keeps it positive.
                if (stemDirection == StemEnum.StemDown)
                {
                    if (startNote != null)
                    {
                        startY -= startNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                    else if (endNote != null)
                    {
                        startY -= endNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                    m_height *= -1;
                }
                else
                {
                    if (startNote != null)
                    {
                        startY += startNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                    else if (endNote != null)
                    {
                        startY += endNote.NoteHead.PositionAndShape.Size.Height * _rules.TieYPositionOffsetFactor;
                    }
                }
            }

            // Keeps the inner control points from crossing on short ties. E.g. width 2 and
            // m_height 0.5 give height 1.125 > 1. The inset falls back to 0.5 and m_height grows
            // to 0.75; its sign is kept.
            if (height > width / 2)
            {
                height /= 2.25f;
                m_height *= 1.5f;
            }

            // Points are start, start plus inset, end minus inset, and end, so the curve is
            // symmetric about the midpoint.
            tie.setBezierPoints(new PointF_2D(startX, startY),
                new PointF_2D(startX + height, startY + m_height),
                new PointF_2D(endX - height, startY + m_height), new PointF_2D(endX, startY));

        }
    }
}
