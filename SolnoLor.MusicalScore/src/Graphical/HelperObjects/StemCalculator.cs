/*
 * Decides stem directions for single notes, chords and beamed groups, then computes stem start and
 * tip positions in staff units, with Y growing downward so that upward stems get negative tip
 * offsets. The direction setters (setStemDirection, setBeamStemDirection) must run first, because
 * calculateVoiceEntryStem, computeStem and computeIdealBeamStemsLength read the NoteStem.Direction
 * values they store. For beams, getStemsPointList gathers one absolute ideal tip per beam note. A
 * clamped linear-regression slope is fitted through those tips, and calculateSingleStemTipPosition
 * moves each stem tip onto the resulting line. The only shared state is the EngravingRules
 * instance, which supplies every length, width, offset and the grace-note scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.Algorithms;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Statistics;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.Graphical.HelperObjects
{
    /// <summary>
    /// Keeps no per-call state of its own; every method works on the notes and beams passed in and
    /// writes its results into their Stem objects.
    /// </summary>
    public class StemCalculator
    {
        /// <summary>
        /// Supplies IdealStemLength, StemWidth, StemNoteHeadBorderYOffset, BeamWidth,
        /// BeamSpaceWidth, BeamSlopeMaxAngle and GraceNoteScalingFactor for all calculations here.
        /// </summary>
        private readonly EngravingRules rules;

        /// <summary>
        /// Classifies a beam's stems as found by getStemsPointList. The numeric values are only
        /// compared, never used in arithmetic. LINKED marks a single-direction beam in which some
        /// chord came from a staff entry with a GraphicalLink.
        /// </summary>
        private enum BeamStemDirection
        {
            DOWNWARDS = -1,
            BOTH = 0,
            UPWARDS = 1,
            LINKED = 2
        }

        public StemCalculator(EngravingRules rules)
        {
            this.rules = rules;
        }

        /// <summary>
        /// Picks the stem direction for one voice entry and stores it either on notes[0] or, via
        /// setStemToBaseNote, on the last note. Precedence is: grace entries first, then the wanted
        /// direction from the source data, then single-voice placement by staff position, then
        /// multi-voice rules by voice. Notes must be non-empty and hold PsGraphicalNote instances,
        /// or the casts throw.
        /// </summary>
        public void setStemDirection(PsStaffEntry graphicalStaffEntry, GraphicalVoiceEntry gve,
            bool measureHasMultipleVoices, bool graceVoiceEntry)
        {
            var notes = gve.Notes;
            // Throughout this class index 0 is treated as the bottom note of a chord and the last
            // index as the top note.
            var bottomNote = (PsGraphicalNote) notes[0];
            if (!graceVoiceEntry)
            {
                // An explicit wanted direction wins over every computed rule, and only the bottom
                // note's stem is set, even for chords.
                if (gve.ParentVoiceEntry.WantedStemDirectionXml != StemEnum.StemUndefined)
                {
                    // user definition
                    bottomNote.NoteStem.Direction = gve.ParentVoiceEntry.WantedStemDirectionXml;
                    PsStaffEntry.setStemDirection(bottomNote, gve.ParentVoiceEntry.WantedStemDirectionXml);
                    // A scale factor of 1 gives a normal-size tail; the grace branch passes
                    // GraceNoteScalingFactor instead.
                    bottomNote.checkAndCreateTail(1);
                }
                else if (!measureHasMultipleVoices)
                {
                    // one voice in measure
                    if (notes.Count == 1)
                    {
                        // and only one note
                        if (bottomNote.PositionAndShape.RelativePosition.Y <= 2) // line =0
                            bottomNote.NoteStem.Direction = StemEnum.StemDown;
                        else if (bottomNote.PositionAndShape.RelativePosition.Y > 2) // line =0
                            bottomNote.NoteStem.Direction = StemEnum.StemUp;
                        // A lone note at Y 2 or smaller, i.e. at or above the reference position,
                        // got a downward stem; one below it got an upward stem. For example, Y 4
                        // gives StemUp.
                        bottomNote.checkAndCreateTail(1);
                    }
                    else
                    {
                        // and one chord
                        if (graphicalStaffEntry.SourceStaffEntry.Link == null)
                        {
                            // but no linked staff entry
                            var gn1 = bottomNote;
                            // gn1 is the lowest and gn2 the highest chord note; their Y values
                            // decide which end of the chord carries the stem.
                            var gn2 = (PsGraphicalNote) notes[notes.Count - 1];
                            // If even the bottom note sits at Y 2 or above, the chord is high, so
                            // the stem hangs down from the top note.
                            if (gn1.PositionAndShape.RelativePosition.Y <= 2) // line =0
                            {
                                PsStaffEntry.setStemToBaseNote(gn1, gn2); // connect chord-note to base note
                                // Downward chord stems are stored on the top note throughout this
                                // class, so the direction is set on gn2 rather than gn1.
                                PsStaffEntry.setStemDirection(gn2, StemEnum.StemDown);
                            }
                            else if (gn2.PositionAndShape.RelativePosition.Y > 2) // line =0
                            {
                                // Reached when both the bottom and the top note lie below Y 2, so
                                // the whole chord is low and the stem goes up from the bottom
                                // note.
                                PsStaffEntry.setStemDirection(gn1, StemEnum.StemUp);
                            }
                            else
                            {
                                // The chord straddles Y 2, so the note farther from it decides.
                                // Bottom at 5 and top at 0 give distances 3 and 2, so the stem
                                // goes up. Bottom at 3 and top at -1 give 1 and 3, so the stem
                                // goes down from the top.
                                var distanceToLine1 = Math.Abs(gn1.PositionAndShape.RelativePosition.Y - 2);
                                var distanceToLine2 = Math.Abs(gn2.PositionAndShape.RelativePosition.Y - 2);
                                // Equal distances fall through to the downward branch.
                                if (distanceToLine1 > distanceToLine2)
                                {
                                    //choose bottom note for stem with upward direction
                                    PsStaffEntry.setStemDirection(gn1, StemEnum.StemUp);
                                }
                                else
                                {
                                    //choose top note for stem with downward direction
                                    PsStaffEntry.setStemToBaseNote(gn1, gn2); // connect chord-note to base note
                                    PsStaffEntry.setStemDirection(gn2, StemEnum.StemDown);
                                }
                            }
                        }
                        else
                        {
                            // and linked staff entries
                            if (notes == graphicalStaffEntry.GraphicalVoiceEntries[0].Notes)
                            {
                                //check if highest voice 1
                                PsStaffEntry.setStemDirection(bottomNote, StemEnum.StemUp);
                            }
                            else
                            {
                                // In a linked single-voice staff entry, every voice entry other
                                // than the first GraphicalVoiceEntry stems down from its top note,
                                // while the first stems up. The comparison is by list reference,
                                // not by content.
                                var gn2 = (PsGraphicalNote) notes[notes.Count - 1];
                                PsStaffEntry.setStemToBaseNote(bottomNote, gn2);
                                PsStaffEntry.setStemDirection(gn2, StemEnum.StemDown);
                            }
                        }
                    }
                }
                else
                {
                    // two voices in measure
                    var linkedSE = graphicalStaffEntry.SourceStaffEntry.Link != null;
                    // With a linked staff entry, the staff entry's first source voice entry stems
                    // up and every other voice entry stems down from its top note.
                    if (linkedSE)
                    {
                        // specific for drum set
                        if (bottomNote.SourceNote.ParentVoiceEntry ==
                            graphicalStaffEntry.SourceStaffEntry.VoiceEntries[0])
                        {
                            PsStaffEntry.setStemDirection(bottomNote, StemEnum.StemUp);
                        }
                        else
                        {
                            var topNote = (PsGraphicalNote) notes[notes.Count - 1];
                            PsStaffEntry.setStemToBaseNote(bottomNote, topNote);
                            PsStaffEntry.setStemDirection(topNote, StemEnum.StemDown);
                        }
                    }
                    else
                    {
                        // Without a link, a note whose voice is a LinkedVoice stems down; any
                        // other voice stems up only if it is the staff entry's main voice.
                        var voiceNotLinked = !(bottomNote.SourceNote.ParentVoiceEntry.ParentVoice is LinkedVoice);
                        if (voiceNotLinked)
                        {
                            var mainV = graphicalStaffEntry.getMainVoice();
                            if (bottomNote.SourceNote.ParentVoiceEntry.ParentVoice == mainV)
                            {
                                PsStaffEntry.setStemDirection(bottomNote, StemEnum.StemUp);
                            }
                            else
                            {
                                var topNote = (PsGraphicalNote) notes[notes.Count - 1];
                                PsStaffEntry.setStemToBaseNote(bottomNote, topNote); // connect chord-note to base note
                                PsStaffEntry.setStemDirection(topNote, StemEnum.StemDown);
                            }
                        }
                        else
                        {
                            var topNote = (PsGraphicalNote) notes[notes.Count - 1];
                            PsStaffEntry.setStemToBaseNote(bottomNote, topNote); // connect chord-note to base note
                            PsStaffEntry.setStemDirection(topNote, StemEnum.StemDown);
                        }
                    }
                }
            }
            else
            {
                //grace note stems all up
                var gn = bottomNote;
                // Grace entries ignore both the wanted direction and the voice layout, and their
                // tail is created with GraceNoteScalingFactor instead of 1.
                PsStaffEntry.setStemDirection(gn, StemEnum.StemUp);
                gn.checkAndCreateTail(rules.GraceNoteScalingFactor);
            }
        }

        /// <summary>
        /// Stretches every stem under a beam so its tip meets one straight line. Ideal tips come
        /// from getStemsPointList, and their regression slope is clamped. An anchor point is chosen
        /// per case, the intercept is anchor.Y - grad * anchor.X, and each stem is moved onto that
        /// line. Nothing happens when no note has an up or down stem, because points is then null.
        /// </summary>
        public void computeIdealBeamStemsLength(GraphicalBeam beam, bool grace)
        {
            BeamStemDirection direction;
            var downwardNotes = new List<PointF_2D>();
            var upwardNotes = new List<PointF_2D>();
            var points = getStemsPointList(beam, out direction, grace, ref downwardNotes, ref upwardNotes);
            // BeamSlopeMaxAngle is read as degrees, converted to radians and passed through Atan,
            // and the result bounds the slope itself. For example, 10 degrees is 0.1745 rad, and
            // Atan gives about 0.1728, so slopes are clamped to about plus or minus 0.173.
            var maxAngle = (float) Math.Atan(rules.BeamSlopeMaxAngle / 180f * Math.PI);
            if (points != null && points.Count > 0)
            {
                // A first and last point with nearly equal Y short-circuit to slope 0 inside
                // computeLinearRegressionSlope.
                var grad = computeLinearRegressionSlope(points);
                grad = Math.Min(Math.Max(grad, -maxAngle), maxAngle);
                // For a linked beam the anchor is the lowest downward tip (largest Y), or the
                // highest upward tip (smallest Y), or their midpoint when both kinds exist. The
                // beam line passes through that anchor.
                if (direction == BeamStemDirection.LINKED)
                {
                    var first = new PointF_2D();
                    var last = new PointF_2D();
                    if (downwardNotes.Count > 0) first = downwardNotes[getMaximumStemIndex(downwardNotes)];
                    if (upwardNotes.Count > 0) last = upwardNotes[getMinimumStemIndex(upwardNotes)];
                    var innerStartPoint =
                        downwardNotes.Count > 0 && upwardNotes.Count > 0
                            ? new PointF_2D(first.X + (last.X - first.X) / 2,
                                first.Y + (last.Y - first.Y) / 2) // exact middle between two middle notes of linked entries
                            : downwardNotes.Count > 0
                                ? new PointF_2D(first.X, first.Y)
                                : new PointF_2D(last.X, last.Y);
                    // The intercept is chosen so the line y = grad * x + intercept passes exactly
                    // through the anchor point.
                    var intercept = innerStartPoint.Y - grad * innerStartPoint.X;
                    var startDirectionSign = 1;
                    // Upward stems receive the distance between the linked entries' first and last
                    // staff lines. Because beam.Linked is set to true just below,
                    // calculateSingleStemTipPosition places their tips at that fixed distance from
                    // the stem start instead of on the line.
                    var offset = calculateLinkedBeamOffset(beam);
                    beam.Linked = true;
                    // Each point is matched back to its list by value with Contains, and i indexes
                    // both points and beam.Notes inside calculateSingleStemTipPosition.
                    for (var i = 0; i < points.Count; i++)
                        if (downwardNotes.Count > 0 && downwardNotes.Contains(points[i]))
                            calculateSingleStemTipPosition(beam, grad, i, points, intercept, startDirectionSign, 0,
                                grace);
                        else if (upwardNotes.Count > 0 && upwardNotes.Contains(points[i]))
                            calculateSingleStemTipPosition(beam, grad, i, points, intercept, startDirectionSign,
                                offset, grace);
                }
                else if (direction == BeamStemDirection.BOTH)
                {
                    // Both lists are non-empty here. The line passes through the midpoint between
                    // the lowest downward tip and the highest upward tip; for example, (10, 40)
                    // and (20, 10) give (15, 25).
                    var first = downwardNotes[getMaximumStemIndex(downwardNotes)];
                    var last = upwardNotes[getMinimumStemIndex(upwardNotes)];
                    var innerStartPoint = new PointF_2D(first.X + (last.X - first.X) / 2,
                        first.Y + (last.Y - first.Y) / 2); // exact middle between two middle notes of linked entries
                    // Signed vertical distance from the first note's staff line to another staff
                    // line used by the beam; it is handed to the upward stems.
                    var staffLineOffset = calculateStaffLineOffset(beam);
                    var intercept = innerStartPoint.Y - grad * innerStartPoint.X;
                    var startDirectionSign = 1;
                    // Marks the beam as spanning staff lines.
                    beam.Crossed = true;
                    for (var i = 0; i < points.Count; i++)
                        if (downwardNotes.Count > 0 && downwardNotes.Contains(points[i]))
                            calculateSingleStemTipPosition(beam, grad, i, points, intercept, startDirectionSign, 0,
                                grace);
                        else if (upwardNotes.Count > 0 && upwardNotes.Contains(points[i]))
                            calculateSingleStemTipPosition(beam, grad, i, points, intercept, startDirectionSign,
                                staffLineOffset, grace);
                }
                else
                {
                    // all stems up or all stems down
                    var temp = new PointF_2D();
                    // A sign of 1 moves tips toward larger Y, which is downward; upward beams
                    // switch to -1 below.
                    var startDirectionSign = 1;
                    if (direction == BeamStemDirection.DOWNWARDS)
                    {
                        // Downward beams anchor on the tip with the largest Y, the lowest one on
                        // the page.
                        temp = points[getMaximumStemIndex(points)];
                    }
                    else if (direction == BeamStemDirection.UPWARDS)
                    {
                        // Upward beams anchor on the tip with the smallest Y, the highest one on
                        // the page.
                        temp = points[getMinimumStemIndex(points)];
                        startDirectionSign = -1;
                    }

                    // For example, grad 0.1 and an anchor at (30, -5) give intercept -5 - 3 = -8.
                    var intercept = temp.Y - grad * temp.X;
                    for (var i = 0; i < points.Count; i++)
                        calculateSingleStemTipPosition(beam, grad, i, points, intercept, startDirectionSign, 0, grace);
                }
            }
        }

        /// <summary>
        /// Computes the unbeamed stem geometry of a voice entry from the directions already stored
        /// on its stems, then applies the source stem colour if one is given. Entries with at most
        /// one note take the single-note path and chords take calculateChordStem. A null result
        /// means no stem exists, and colouring is skipped.
        /// </summary>
        public void calculateVoiceEntryStem(GraphicalVoiceEntry gve, float scaleFactor)
        {
            Stem stem;
            if (gve.Notes.Count <= 1)
                //calculate stem for single note
                stem = calculateSingleNoteStem(gve, scaleFactor);
            else
                //calculate stem for chord
                stem = calculateChordStem(gve, scaleFactor);
            if (stem != null && gve.ParentVoiceEntry.StemColorXml != null)
                stem.Color = gve.ParentVoiceEntry.StemColorXml;
        }

        /// <summary>
        /// Chooses stem directions for all notes of a beam, but only once the beam reports
        /// isFilled. If every note belongs to the same source staff as the first, the same-staff
        /// rules apply; otherwise the beam crosses staves and setCrossedBeamStemDirection decides.
        /// </summary>
        public void setBeamStemDirection(GraphicalBeam graphicalBeam,
            PsGraphicalNote firstNote, bool measureHasMultipleVoices, bool grace)
        {
            var sameStaffLine = true;
            // Staves are compared by reference with the first note's staff.
            var firstStaff = graphicalBeam.Notes[0].SourceNote.ParentStaffEntry.ParentStaff;
            if (graphicalBeam.isFilled())
            {
                for (int i = 0, i_max = graphicalBeam.Notes.Count; i < i_max; i++)
                {
                    var currentNote = graphicalBeam.Notes[i];
                    if (currentNote.SourceNote.ParentStaffEntry.ParentStaff != firstStaff)
                    {
                        sameStaffLine = false;
                        break;
                    }
                }

                if (sameStaffLine)
                    setBeamStemDirectionSameStaffLine(graphicalBeam, measureHasMultipleVoices);
                else
                    setCrossedBeamStemDirection(graphicalBeam);
            }
        }

        /// <summary>
        /// Returns first.Y minus last.Y in absolute coordinates, which is positive when first lies
        /// lower than last. For example, a bottom note at 5 and a top note at 1 give 4.
        /// </summary>
        private float calculateNotesVerticalDistance(PsGraphicalNote first, PsGraphicalNote last)
        {
            var firstCenter = computeNoteRelativePosition(first, new PointF_2D(0, 0));
            var lastCenter = computeNoteRelativePosition(last, new PointF_2D(0, 0));
            var distance = firstCenter.Y - lastCenter.Y;
            return distance;
        }

        /// <summary>
        /// Places an unbeamed stem from the note-head edge to the ideal tip, using the direction
        /// already on NoteStem, so NoteStem must be non-null. If a tail exists, it is recreated at
        /// the same scale and moved to the stem's end point.
        /// </summary>
        public void computeStem(PsGraphicalNote graphicalNote, float scaleFactor)
        {
            var stemStart = computeStemStartPosition(graphicalNote, graphicalNote.NoteStem.Direction);
            var stemTip = computeIdealStemTip(graphicalNote, graphicalNote.NoteStem.Direction, scaleFactor);
            graphicalNote.NoteStem.updateStem(stemStart, stemTip);

            if (graphicalNote.NoteTail != null)
            {
                graphicalNote.checkAndCreateTail(scaleFactor);
                graphicalNote.NoteTail.PositionAndShape.RelativePosition = graphicalNote.NoteStem.EndPoint;
            }
        }

        /// <summary>
        /// For chords, the start is computed on the bottom note for up stems and on the top note
        /// otherwise, using the linked voice entry's notes when the staff entry has a
        /// GraphicalLink. The returned point is relative to that chosen note.
        /// </summary>
        private PointF_2D computeStemStartPosition(PsGraphicalNote graphicalNote, StemEnum direction)
        {
            var graphicalParentStaffEntry = (PsStaffEntry) graphicalNote?.ParentStaffEntry;
            var ves = graphicalNote.ParentVoiceEntry?.Notes;

            //if linked voice take linked notes
            if (graphicalParentStaffEntry?.GraphicalLink != null)
                ves = graphicalParentStaffEntry.GraphicalLink.getLinkedVoiceEntry(graphicalParentStaffEntry).Notes;
            // Single notes, or an entry without a note list, use graphicalNote itself.
            if (ves != null && ves.Count > 1)
            {
                var topNote = (PsGraphicalNote) ves[ves.Count - 1];
                var bottomNote = (PsGraphicalNote) ves[0];
                var baseNote = direction == StemEnum.StemUp ? bottomNote : topNote;
                var gPoint = computeStemStartPositionSingleNote(baseNote, direction);
                return gPoint;
            }

            return computeStemStartPositionSingleNote(graphicalNote, direction);
        }

        /// <summary>
        /// Returns the stem start relative to the note. Up stems start just inside the head's right
        /// edge and StemNoteHeadBorderYOffset above the centre; down stems start at the left edge
        /// and the same offset below. For example, BorderRight 1.2 and StemWidth 0.1 give X = 1.164
        /// - 0.1 = 1.064. Without a stem or head, or for any other direction, the result is (0, 0).
        /// </summary>
        public PointF_2D computeStemStartPositionSingleNote(PsGraphicalNote graphicalNote, StemEnum direction)
        {
            var gPoint = new PointF_2D();
            //set start point for stem
            if (direction == StemEnum.StemUp &&
                graphicalNote.NoteStem != null &&
                graphicalNote.NoteHead != null)
            {
                gPoint.X = graphicalNote.NoteHead.PositionAndShape.BorderRight * 0.97f - rules.StemWidth;
                gPoint.Y = -rules.StemNoteHeadBorderYOffset;
            }
            else if (direction == StemEnum.StemDown &&
                     graphicalNote.NoteStem != null &&
                     graphicalNote.NoteHead != null)
            {
                gPoint.X = graphicalNote.NoteHead.PositionAndShape.BorderLeft;
                gPoint.Y = rules.StemNoteHeadBorderYOffset;
            }

            return gPoint;
        }

        /// <summary>
        /// For chords, the tip is computed on the note at the far end from the stem's base. It is
        /// then shifted by the base's start Y minus the base-to-far distance, which expresses it
        /// relative to the base. For an up stem with base Y 5, far Y 1 (distance 4) and base start
        /// Y -0.3, a far tip of -3.5 becomes -3.5 - 0.3 - 4 = -7.8.
        /// </summary>
        private PointF_2D computeIdealStemTip(PsGraphicalNote graphicalNote, StemEnum direction, float scaleFactor)
        {
            if (graphicalNote.ParentVoiceEntry.Notes.Count <= 1)
                //calculate end point for single note
                return computeIdealStemTipSingleNote(graphicalNote, direction, scaleFactor);
            var topNote = (PsGraphicalNote) graphicalNote.ParentVoiceEntry.Notes[graphicalNote.ParentVoiceEntry.Notes.Count - 1];
            var bottomNote = (PsGraphicalNote) graphicalNote.ParentVoiceEntry.Notes[0];
            var baseNote = direction == StemEnum.StemUp ? bottomNote : topNote;
            var otherNote = direction == StemEnum.StemUp ? topNote : bottomNote;
            var baseNoteStemStart = computeStemStartPosition(baseNote, direction);
            var otherNoteStemTip = computeIdealStemTipSingleNote(otherNote, direction, scaleFactor);
            var verticalDistance = calculateNotesVerticalDistance(baseNote, otherNote);
            otherNoteStemTip.Y += baseNoteStemStart.Y - verticalDistance;
            return otherNoteStemTip;
        }

        /// <summary>
        /// Notes with Y from -1 to 5 inclusive get IdealStemLength, and notes outside that range
        /// get the ledger-line length. The tip is measured from the note centre and takes X from
        /// the stem start. A missing head yields (0, 0).
        /// </summary>
        public PointF_2D computeIdealStemTipSingleNote(PsGraphicalNote graphicalNote, StemEnum direction,
            float scaleFactor = 1)
        {
            var gPoint = computeStemStartPosition(graphicalNote, direction);
            float stemLength;
            if (graphicalNote.PositionAndShape.RelativePosition.Y >= -1 &&
                graphicalNote.PositionAndShape.RelativePosition.Y <= 5)
                stemLength = rules.IdealStemLength;
            else
                stemLength = computeLedgerLineNoteStemLength(graphicalNote, direction);
            // Scaling happens before the comparison with the unscaled IdealStemLength. A length
            // above it is used as is; otherwise head height times StemNoteHeadBorderYOffset is
            // added. For example, head 1, offset 0.2 and length 3 give Y = -3.2 for an up stem.
            stemLength *= scaleFactor;
            var gTailPoint = new PointF_2D();
            if (direction == StemEnum.StemUp && graphicalNote.NoteHead != null)
            {
                if (stemLength > rules.IdealStemLength)
                    gTailPoint = new PointF_2D(gPoint.X, -stemLength);
                else
                    gTailPoint = new PointF_2D(gPoint.X,
                        -graphicalNote.NoteHead.PositionAndShape.Size.Height * rules.StemNoteHeadBorderYOffset -
                        stemLength);
            }
            else if (direction == StemEnum.StemDown && graphicalNote.NoteHead != null)
            {
                if (stemLength > rules.IdealStemLength)
                    gTailPoint = new PointF_2D(gPoint.X, stemLength);
                else
                    gTailPoint = new PointF_2D(gPoint.X,
                        graphicalNote.NoteHead.PositionAndShape.Size.Height * rules.StemNoteHeadBorderYOffset +
                        stemLength);
            }

            return gTailPoint;
        }

        /// <summary>
        /// Used for notes outside Y -1 to 5. A note at positive Y with an up stem reaches to Y 2,
        /// so Y 7 gives length 5. A note at Y 0 or less with a down stem also reaches Y 2, so Y -3
        /// gives 5. Stems pointing the other way keep IdealStemLength.
        /// </summary>
        private float computeLedgerLineNoteStemLength(PsGraphicalNote graphicalNote, StemEnum direction)
        {
            if (graphicalNote.PositionAndShape.RelativePosition.Y > 0) // line =0
            {
                if (direction == StemEnum.StemUp)
                    return graphicalNote.PositionAndShape.RelativePosition.Y - 2;
                return rules.IdealStemLength;
            }

            if (graphicalNote.PositionAndShape.RelativePosition.Y <= 0) // line =0
            {
                if (direction == StemEnum.StemDown)
                    return -(graphicalNote.PositionAndShape.RelativePosition.Y - 2);
                return rules.IdealStemLength;
            }

            return 0;
        }

        /// <summary>
        /// Moves the stem of beam note i so its tip lies on y = grad * x + intercept. The
        /// stem-carrying note is the note itself for single notes. For chords it is the bottom or
        /// top note, taken from the linked voice entry when a GraphicalLink exists and chosen by
        /// the stem direction found on the top note, else the bottom. directionSign becomes -1
        /// whenever that stem points up.
        /// </summary>
        private void calculateSingleStemTipPosition(GraphicalBeam beam, float grad, int i,
            List<PointF_2D> pointList, float intercept, int directionSign, float offset, bool grace)
        {
            // Target Y on the beam line at the X of the ideal tip collected for this note.
            var newStemYValue = grad * pointList[i].X + intercept;
            var beamNote = beam.Notes[i];
            var stemStart = new PointF_2D();
            var stemEnd = new PointF_2D();
            PsGraphicalNote endNote = null;
            if (beamNote.SourceNote.ParentVoiceEntry.Notes.Count == 1)
            {
                if (beamNote.NoteStem != null)
                {
                    endNote = beamNote;
                    stemStart = computeStemStartPosition(beamNote, endNote.NoteStem.Direction);
                    // stemEnd holds the absolute position of the stem start and is used to measure
                    // the gap to the beam line.
                    stemEnd = computeNoteRelativePosition(beamNote, stemStart);
                    if (endNote.NoteStem.Direction == StemEnum.StemUp)
                        directionSign =
                            -1; //also marked with #1/#2 -> hack, because maybe something is wrong with direction
                }
            }
            else
            {
                var parent = (PsStaffEntry) beamNote.ParentStaffEntry;
                var staffNotes = beamNote.ParentVoiceEntry.Notes;
                if (parent.GraphicalLink != null)
                    staffNotes = parent.GraphicalLink.getLinkedVoiceEntry(parent).Notes;
                var staffTopNote = (PsGraphicalNote) staffNotes[staffNotes.Count - 1];
                var staffBottomNote = (PsGraphicalNote) staffNotes[0];
                // StemNone, or no stem on either end, selects the top note as the base.
                var opstemDirection = StemEnum.StemNone;
                if (staffTopNote.NoteStem != null)
                    opstemDirection = staffTopNote.NoteStem.Direction;
                else if (staffBottomNote.NoteStem != null) opstemDirection = staffBottomNote.NoteStem.Direction;
                PsGraphicalNote baseNote;
                if (opstemDirection == StemEnum.StemUp)
                    baseNote = staffBottomNote;
                else
                    baseNote = staffTopNote;
                endNote = baseNote;
                if (endNote.NoteStem != null)
                    stemStart = computeStemStartPosition(endNote, endNote.NoteStem.Direction);
                stemEnd = computeNoteRelativePosition(baseNote, stemStart);
                if (endNote.NoteStem != null && endNote.NoteStem.Direction == StemEnum.StemUp)
                    //we get error at direction for voice 2 -> implement hack
                    directionSign =
                        -1; //also marked with #1/#2 -> hack, because maybe something is wrong with direction
            }

            if (endNote != null && endNote.NoteStem != null)
            {
                // For example, an absolute stem start at Y 40 with the line at Y 33 gives a
                // difference of 7. For an up stem with relative start Y -0.3, the tip becomes -0.3
                // - 7 = -7.3.
                var differenceToStemEnd = Math.Abs(stemEnd.Y - newStemYValue);
                var stemTip = new PointF_2D(stemStart.X, stemStart.Y + directionSign * differenceToStemEnd);
                // On linked beams a positive offset replaces the line-based length with a fixed
                // one.
                if (beam.Linked && offset > 0) stemTip.Y = stemStart.Y + directionSign * offset;
                endNote.NoteStem.updateStem(stemStart, stemTip);
                // The staff entry's bounding box is recalculated because the stem length just
                // changed.
                endNote.ParentStaffEntry.PositionAndShape.calculateBoundingBox();
            }
        }

        /// <summary>
        /// Returns the distance between the staff lines of the first and last linked staff entries
        /// in the first beam note's link. It is 0 without a link, with an empty entry list, or when
        /// both entries share a staff line.
        /// </summary>
        private float calculateLinkedBeamOffset(GraphicalBeam graphicalBeam)
        {
            float offset = 0;
            var parentStaffEntry = (PsStaffEntry) graphicalBeam.Notes[0].ParentStaffEntry;
            if (parentStaffEntry.GraphicalLink != null)
            {
                var link = parentStaffEntry.GraphicalLink;
                if (link.GraphicalLinkedStaffEntries.Count > 0)
                {
                    var ps1 = link.GraphicalLinkedStaffEntries[0];
                    var ps2 = link.GraphicalLinkedStaffEntries.Last();
                    offset = Math.Abs(ps1.ParentMeasure.ParentStaffLine.PositionAndShape.RelativePosition.Y -
                                      ps2.ParentMeasure.ParentStaffLine.PositionAndShape.RelativePosition.Y);
                }
            }

            return offset;
        }

        /// <summary>
        /// Returns the signed Y difference from the first note's staff line to the last differing
        /// staff line met in the loop, positive when that line lies lower. It is 0 when every note
        /// sits on the same staff line.
        /// </summary>
        private float calculateStaffLineOffset(GraphicalBeam beam)
        {
            float offset = 0;
            var firstStaffLine = beam.Notes[0].ParentStaffEntry.ParentMeasure.ParentStaffLine;
            StaffLine secondStaffLine = null;
            for (var i = 1; i < beam.Notes.Count; i++)
                if (beam.Notes[i].ParentStaffEntry.ParentMeasure.ParentStaffLine != firstStaffLine)
                    secondStaffLine = beam.Notes[i].ParentStaffEntry.ParentMeasure.ParentStaffLine;
            if (secondStaffLine != null)
                offset = secondStaffLine.PositionAndShape.RelativePosition.Y -
                         firstStaffLine.PositionAndShape.RelativePosition.Y;
            return offset;
        }

        /// <summary>
        /// When the first and last Y differ by under 0.0001, the slope is 0 without fitting, even
        /// if middle points differ. Otherwise LinearRegressionCalculator fits all points. The list
        /// must be non-empty.
        /// </summary>
        private float computeLinearRegressionSlope(List<PointF_2D> pointList)
        {
            if (Math.Abs(pointList[0].Y - pointList[pointList.Count - 1].Y) < 0.0001)
                return 0;
            var calculator = new LinearRegressionCalculator();
            var slope = calculator.calculateLinearFit(pointList).X; // slope is at x of calculateLinearFit()
            return slope;
        }

        private PointF_2D computeNoteRelativePosition(PsGraphicalNote graphicalNote, PointF_2D offset)
        {
            var gPoint = new PointF_2D();
            if (graphicalNote.ParentStaffEntry.ParentMeasure.ParentStaffLine != null)
            {
                gPoint.X = graphicalNote.ParentStaffEntry.ParentMeasure.ParentStaffLine.ParentMusicSystem
                               .PositionAndShape.RelativePosition.X +
                           graphicalNote.ParentStaffEntry.ParentMeasure.ParentStaffLine.PositionAndShape
                               .RelativePosition.X +
                           graphicalNote.ParentStaffEntry.ParentMeasure.PositionAndShape.RelativePosition.X +
                           graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                           graphicalNote.PositionAndShape.RelativePosition.X +
                           offset.X;
                gPoint.Y = graphicalNote.ParentStaffEntry.ParentMeasure.ParentStaffLine.ParentMusicSystem
                               .PositionAndShape.RelativePosition.Y +
                           graphicalNote.ParentStaffEntry.ParentMeasure.ParentStaffLine.PositionAndShape
                               .RelativePosition.Y +
                           graphicalNote.ParentStaffEntry.ParentMeasure.PositionAndShape.RelativePosition.Y +
                           graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.Y +
                           graphicalNote.PositionAndShape.RelativePosition.Y +
                           offset.Y;
            }
            else
            {
                // shortened version of previous if
                gPoint.X = graphicalNote.ParentStaffEntry.ParentMeasure.PositionAndShape.RelativePosition.X +
                           graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.X +
                           graphicalNote.PositionAndShape.RelativePosition.X +
                           offset.X;
                gPoint.Y = graphicalNote.ParentStaffEntry.ParentMeasure.PositionAndShape.RelativePosition.Y +
                           graphicalNote.ParentStaffEntry.PositionAndShape.RelativePosition.Y +
                           graphicalNote.PositionAndShape.RelativePosition.Y +
                           offset.Y;
            }

            return gPoint;
        }

        /// <summary>
        /// Collects one absolute ideal tip per beam note into downwardNotes or upwardNotes by stem
        /// direction, dropping notes with no up or down stem. Returns all tips with BOTH when both
        /// lists have entries. Otherwise it returns the non-empty list with UPWARDS or DOWNWARDS,
        /// replaced by LINKED if any chord used a GraphicalLink. With no such stems it returns null
        /// and DOWNWARDS.
        /// </summary>
        private List<PointF_2D> getStemsPointList(GraphicalBeam beam, out BeamStemDirection direction, bool grace,
            ref List<PointF_2D> downwardNotes, ref List<PointF_2D> upwardNotes)
        {
            // Set only by chords whose staff entry has a GraphicalLink; single notes never set it.
            var linked = false;

            for (var i = 0; i < beam.Notes.Count; i++)
            {
                var beamNote = beam.Notes[i];
                PsGraphicalNote lastNote;
                var stemDirection = StemEnum.StemNone;
                if (beamNote.SourceNote.ParentVoiceEntry.Notes.Count == 1)
                {
                    lastNote = beamNote;
                    if (lastNote.NoteStem != null) stemDirection = lastNote.NoteStem.Direction;
                }
                else
                {
                    var parent = (PsStaffEntry) beamNote.ParentStaffEntry;
                    var staffNotes = beamNote.ParentVoiceEntry.Notes;
                    if (parent.GraphicalLink != null)
                    {
                        staffNotes = parent.GraphicalLink.getLinkedVoiceEntry(parent).Notes;
                        linked = true;
                    }

                    var graphicalNoteTop = (PsGraphicalNote) staffNotes[staffNotes.Count - 1];
                    var graphicalNoteBot = (PsGraphicalNote) staffNotes[0];
                    if (graphicalNoteTop.NoteStem != null)
                        stemDirection = graphicalNoteTop.NoteStem.Direction;
                    else if (graphicalNoteBot.NoteStem != null)
                        stemDirection = graphicalNoteBot.NoteStem.Direction;
                    // Chords carry the stem on the bottom note when it points up and on the top
                    // note otherwise, including StemNone.
                    lastNote = stemDirection == StemEnum.StemUp ? graphicalNoteBot : graphicalNoteTop;
                }

                var scaleFactor = grace ? rules.GraceNoteScalingFactor : 1;
                var stemTip = computeIdealStemTip(lastNote, stemDirection, scaleFactor);
                // Beams with more than two lines at this index first lengthen the tip so the extra
                // lines fit under it.
                stemTip = checkStemLength(beam, stemDirection, stemTip, i);
                // Tips are made absolute because beam notes can lie in different measures or staff
                // lines.
                var relPosition = computeNoteRelativePosition(lastNote, stemTip);

                if (stemDirection == StemEnum.StemDown)
                    downwardNotes.Add(relPosition);
                else if (stemDirection == StemEnum.StemUp) upwardNotes.Add(relPosition);
            }

            var lowestStem = getMinimumStemIndex(upwardNotes);
            var highestStem = getMaximumStemIndex(downwardNotes);

            if (lowestStem != -1 && highestStem != -1)
            {
                direction = BeamStemDirection.BOTH;
                var newPoints = new List<PointF_2D>(downwardNotes);
                newPoints.AddRange(upwardNotes);
                // Concatenating the lists breaks horizontal order, so the merged tips are sorted
                // by X again.
                newPoints.Sort((one, other) => one.X.CompareTo(other.X));
                return newPoints;
            }

            if (lowestStem != -1)
            {
                direction = BeamStemDirection.UPWARDS;
                if (linked)
                    direction = BeamStemDirection.LINKED;
                return upwardNotes;
            }

            if (highestStem != -1)
            {
                direction = BeamStemDirection.DOWNWARDS;
                if (linked)
                    direction = BeamStemDirection.LINKED;
                return downwardNotes;
            }

            //if no stems exist..
            direction = BeamStemDirection.DOWNWARDS;
            return null;
        }

        /// <summary>
        /// Pushes the ideal tip away from the note when NumberOfLinesList reports more than two
        /// lines at index. Up stems move to smaller Y and down stems to larger Y; StemNone returns
        /// the tip unchanged.
        /// </summary>
        private PointF_2D checkStemLength(GraphicalBeam graphicalBeam, StemEnum stemDirection,
            PointF_2D idealStemTip, int index)
        {
            float additionalLength = 0;

            if (getNumberOfNeededLinesAtBeamIndex(graphicalBeam, index) > 2)
            {
                additionalLength = calculateAdditionalLengthForLinesAtIndex(graphicalBeam, index);
            }

            if (stemDirection == StemEnum.StemUp)
                return new PointF_2D(idealStemTip.X, idealStemTip.Y - additionalLength);
            if (stemDirection == StemEnum.StemDown)
                return new PointF_2D(idealStemTip.X, idealStemTip.Y + additionalLength);
            return idealStemTip;
        }

        /// <summary>
        /// An index outside NumberOfLinesList counts as 0 lines, so no extension happens.
        /// </summary>
        private int getNumberOfNeededLinesAtBeamIndex(GraphicalBeam graphicalBeam, int index)
        {
            if (index < 0 || index >= graphicalBeam.NumberOfLinesList.Count)
                return 0;
            return graphicalBeam.NumberOfLinesList[index];
        }

        /// <summary>
        ///     for more than two beams -> calculate additional Length for stem to not cross the beam
        /// </summary>
        /// <param name="graphicalBeam"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private float calculateAdditionalLengthForLinesAtIndex(GraphicalBeam graphicalBeam, int index)
        {
            // The amount comes from the number of beam lines at this index minus 2. For example, 4
            // lines with BeamWidth 0.5 and BeamSpaceWidth 0.25 give 2 * 0.5 + 2 * 0.25 = 1.5.
            var extraLines = graphicalBeam.Beams[index].Count - 2;
            return extraLines * rules.BeamWidth + extraLines * rules.BeamSpaceWidth;
        }

        /// <summary>
        /// Returns the index of the largest Y, with ties going to the later point, or -1 for an
        /// empty list. getStemsPointList reads -1 as no stems in that direction.
        /// </summary>
        private int getMaximumStemIndex(List<PointF_2D> pointList)
        {
            var i = 0;
            var maximum = float.MinValue;
            var maxIndex = -1;
            foreach (var point in pointList)
            {
                if (point.Y >= maximum)
                {
                    maximum = point.Y;
                    maxIndex = i;
                }

                i++;
            }

            return maxIndex;
        }

        /// <summary>
        /// Returns the index of the smallest Y, with ties going to the later point, or -1 for an
        /// empty list.
        /// </summary>
        private int getMinimumStemIndex(List<PointF_2D> pointList)
        {
            var i = 0;
            var minimum = float.MaxValue;
            var minIndex = -1;
            foreach (var point in pointList)
            {
                if (point.Y <= minimum)
                {
                    minimum = point.Y;
                    minIndex = i;
                }

                i++;
            }

            return minIndex;
        }

        /// <summary>
        /// Creates the tail at the given scale and lets a defined wanted direction override the
        /// stored one before computing the stem. Returns null for chords or when the note has no
        /// stem.
        /// </summary>
        private Stem calculateSingleNoteStem(GraphicalVoiceEntry gve, float scaleFactor)
        {
            if (gve.Notes.Count > 1) return null;
            var graphicalNote = (PsGraphicalNote) gve.Notes[0];
            graphicalNote.checkAndCreateTail(scaleFactor);
            if (graphicalNote.NoteStem != null)
            {
                //mainVerticalContainer stem direction
                var direction = graphicalNote.ParentVoiceEntry.ParentVoiceEntry.WantedStemDirectionXml;
                if (direction != StemEnum.StemUndefined) graphicalNote.NoteStem.Direction = direction;
                computeStem(graphicalNote, scaleFactor);
                return graphicalNote.NoteStem;
            }

            return null;
        }

        /// <summary>
        /// Chooses which end of the chord carries the stem. If the bottom note has a stem, an
        /// undefined wanted direction keeps its stored direction, StemDown moves the stem to the
        /// top note, and StemUp keeps the bottom. If only the top has a stem, an undefined
        /// direction uses it, and StemDown calls setStemToBaseNote. Without any stem it returns
        /// null.
        /// </summary>
        private Stem calculateChordStem(GraphicalVoiceEntry gve, float scaleFactor)
        {
            var ps = (PsStaffEntry) gve.ParentStaffEntry;
            var ves = gve.Notes;
            if (ves.Count <= 1) return null;
            var topNote = (PsGraphicalNote) ves[ves.Count - 1];
            var bottomNote = (PsGraphicalNote) ves[0];
            var baseNote = bottomNote;
            var otherNote = topNote;
            // The wanted direction is taken from the source voice entry of the bottom note.
            var direction = bottomNote.ParentVoiceEntry.ParentVoiceEntry.WantedStemDirectionXml;
            Stem baseNoteStem = null;
            if (bottomNote != null && bottomNote.NoteStem != null)
            {
                if (direction == StemEnum.StemUndefined)
                {
                    baseNoteStem = bottomNote.NoteStem;
                    direction = baseNoteStem.Direction;
                    baseNote = bottomNote;
                    otherNote = topNote;
                }
                else if (direction == StemEnum.StemDown)
                {
                    PsStaffEntry.setStemToBaseNote(baseNote, otherNote);
                    baseNoteStem = otherNote.NoteStem;
                    PsStaffEntry.setStemDirection(otherNote, StemEnum.StemDown);
                    baseNote = topNote;
                    otherNote = bottomNote;
                }
                else if (direction == StemEnum.StemUp)
                {
                    baseNoteStem = bottomNote.NoteStem;
                }
            }
            else if (topNote != null && topNote.NoteStem != null)
            {
                if (direction == StemEnum.StemUndefined)
                {
                    baseNoteStem = topNote.NoteStem;
                    direction = baseNoteStem.Direction;
                    baseNote = topNote;
                    otherNote = bottomNote;
                }
                else if (direction == StemEnum.StemDown)
                {
                    PsStaffEntry.setStemToBaseNote(baseNote, otherNote);
                    baseNoteStem = otherNote.NoteStem;
                    PsStaffEntry.setStemDirection(otherNote, StemEnum.StemDown);
                    baseNote = topNote;
                    otherNote = bottomNote;
                }
            }
            else
            {
                return null;
            }

            baseNote.checkAndCreateTail(scaleFactor);
            // The start comes from the base note and the tip from the far note, shifted into the
            // base note's frame by the same arithmetic as computeIdealStemTip.
            var baseNoteStemStart = computeStemStartPositionSingleNote(baseNote, direction);
            var otherNoteStemTip = computeIdealStemTipSingleNote(otherNote, direction, scaleFactor);
            var verticalDistance = calculateNotesVerticalDistance(baseNote, otherNote);
            otherNoteStemTip.Y += baseNoteStemStart.Y - verticalDistance;
            baseNote.NoteStem.updateStem(baseNoteStemStart, otherNoteStemTip);
            // The tail follows the stem tip.
            if (baseNote.NoteTail != null) baseNote.NoteTail.PositionAndShape.RelativePosition = otherNoteStemTip;
            return baseNoteStem;
        }

        /// <summary>
        /// Handles a beam spanning two staves of one instrument. The staff listed earlier in
        /// instrument.Staves is treated as the upper one: its notes get a new downward stem on the
        /// chord's top note, and the other staff's notes get an upward stem on the bottom note.
        /// Only the first differing staff counts, and staves of another instrument leave all stems
        /// untouched.
        /// </summary>
        private void setCrossedBeamStemDirection(GraphicalBeam beam)
        {
            Instrument instrument = null;
            Staff topStaff = null;
            Staff last = null;
            var first = beam.Notes[0].SourceNote.ParentStaffEntry.ParentStaff;
            Staff second = null;
            for (var i = 1; i < beam.Notes.Count; i++)
                if (beam.Notes[i].SourceNote.ParentStaffEntry.ParentStaff != first)
                {
                    second = beam.Notes[i].SourceNote.ParentStaffEntry.ParentStaff;
                    break;
                }

            instrument = first.ParentInstrument;
            if (instrument != null && second != null && instrument == second.ParentInstrument)
            {
                // Positions in the instrument's staff list decide which staff is upper.
                int firstIndex = instrument.Staves.IndexOf(first);
                int secondIndex = instrument.Staves.IndexOf(second);
                if (firstIndex > secondIndex)
                {
                    topStaff = second;
                    last = first;
                }
                else
                {
                    topStaff = first;
                    last = second;
                }

                for (int i = 0, i_max = beam.Notes.Count; i < i_max; i++)
                {
                    var graphicalNote = beam.Notes[i];
                    var sve = graphicalNote.ParentVoiceEntry.Notes;
                    if (graphicalNote.SourceNote.ParentStaffEntry.ParentStaff == topStaff)
                    {
                        var graphicalTopNote = (PsGraphicalNote) sve[sve.Count - 1];
                        graphicalTopNote.NoteStem = new Stem(1);
                        graphicalTopNote.NoteStem.Color = graphicalTopNote.ParentVoiceEntry.ParentVoiceEntry.StemColorXml;
                        graphicalTopNote.NoteStem.Direction = StemEnum.StemDown;
                    }
                    else if (graphicalNote.SourceNote.ParentStaffEntry.ParentStaff == last)
                    {
                        var graphicalBottomNote = (PsGraphicalNote) sve[0];
                        graphicalBottomNote.NoteStem = new Stem(1);
                        graphicalBottomNote.NoteStem.Color = graphicalBottomNote.ParentVoiceEntry.ParentVoiceEntry.StemColorXml;
                        graphicalBottomNote.NoteStem.Direction = StemEnum.StemUp;
                    }
                }
            }
        }

        /// <summary>
        /// Decides one direction for the whole beam from its first note. The wanted direction comes
        /// first. In multi-voice measures, the first voice of the source staff entry stems up and
        /// any other voice stems down. In single-voice measures, mean note positions decide. Each
        /// beam note's chord then gets a fresh Stem(1) on the bottom (up) or top (down) note.
        /// </summary>
        private void setBeamStemDirectionSameStaffLine(GraphicalBeam graphicalBeam,
            bool measureHasMultipleVoices)
        {
            // Up is the default when no rule below changes it.
            var stemDirection = StemEnum.StemUp;
            //get first note, because it could be possible, that one staffline includes chords and others
            var graphicalNote = graphicalBeam.Notes[0];
            var wantedStemDirection = graphicalNote.ParentVoiceEntry.ParentVoiceEntry.WantedStemDirectionXml;
            if (wantedStemDirection != StemEnum.StemUndefined)
            {
                stemDirection = wantedStemDirection;
            }
            else
            {
                if (measureHasMultipleVoices)
                {
                    var first = graphicalNote.SourceNote.ParentVoiceEntry.ParentSourceStaffEntry.VoiceEntries[0]
                        .ParentVoice;
                    if (graphicalNote.SourceNote.ParentVoiceEntry.ParentVoice != first)
                        stemDirection = StemEnum.StemDown;
                }
                else
                {
                    // Every note of every voice entry in the beam notes' staff entries is sorted
                    // by voice: notes of the beam note's own voice go to voice1YPos, and notes of
                    // any other voice go to voice2YPos.
                    var voice1YPos = new List<float>();
                    var voice2YPos = new List<float>();
                    for (int i = 0, i_max = graphicalBeam.Notes.Count; i < i_max; i++)
                    {
                        var currentNote = graphicalBeam.Notes[i];
                        var currentVoiceEntry = currentNote.SourceNote.ParentVoiceEntry;
                        var currentGSE = currentNote.ParentStaffEntry;
                        var currentVoice = currentVoiceEntry.ParentVoice;
                        for (int j = 0, j_max = currentGSE.GraphicalVoiceEntries.Count; j < j_max; j++)
                        {
                            var currentGVEs = currentGSE.GraphicalVoiceEntries[j].Notes;
                            for (int k = 0, k_max = currentGVEs.Count; k < k_max; k++)
                            {
                                var sameVoiceNote = currentGVEs[k];
                                if (sameVoiceNote.SourceNote.ParentVoiceEntry.ParentVoice == currentVoice)
                                    voice1YPos.Add(sameVoiceNote.PositionAndShape.RelativePosition.Y);
                                else
                                    voice2YPos.Add(sameVoiceNote.PositionAndShape.RelativePosition.Y);
                            }
                        }
                    }

                    // With no other voice, distance is mean minus 2, so a mean of 0.5 gives -1.5
                    // and turns the stem down, while a mean of 2 or more keeps it up. With another
                    // voice, distance is mean2 minus mean1, so the beam voice stems down when it
                    // sits higher than the other voice, i.e. has the smaller mean Y.
                    var middleVoice1 = MathExtensions.meanSimple(voice1YPos.ToArray());
                    var middleVoice2 = 2f; //standard staff-line
                    var distance = middleVoice1 - middleVoice2;
                    if (voice2YPos.Count > 0)
                    {
                        middleVoice2 = MathExtensions.meanSimple(voice2YPos.ToArray());
                        distance = -1.0f * (middleVoice1 - middleVoice2);
                    }

                    if (distance < 0)
                        stemDirection = StemEnum.StemDown;
                }
            }

            // NoteStem on the chosen note of each chord is replaced by a new Stem(1) carrying the
            // source colour and the common direction.
            for (int i = 0, i_max = graphicalBeam.Notes.Count; i < i_max; i++)
            {
                var bottomNote = graphicalBeam.Notes[i];
                var notes = bottomNote.ParentVoiceEntry.Notes;
                var bottom = (PsGraphicalNote) notes[0];
                var top = (PsGraphicalNote) notes[notes.Count - 1];

                if (stemDirection == StemEnum.StemDown)
                {
                    top.NoteStem = new Stem(1);
                    top.NoteStem.Color = top.ParentVoiceEntry.ParentVoiceEntry.StemColorXml;
                    top.NoteStem.Direction = stemDirection;
                }
                else if (stemDirection == StemEnum.StemUp)
                {
                    bottom.NoteStem = new Stem(1);
                    bottom.NoteStem.Color = bottom.ParentVoiceEntry.ParentVoiceEntry.StemColorXml;
                    bottom.NoteStem.Direction = stemDirection;
                }
            }
        }
    }
}
