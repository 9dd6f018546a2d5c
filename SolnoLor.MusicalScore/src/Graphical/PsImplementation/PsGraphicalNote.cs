/*
 * Builds the on-screen form of one note or rest inside its voice entry's bounding box. A pitched
 * note gets a head symbol chosen from its length and head shape and a vertical offset worked out
 * from pitch, clef and octave sign. A rest gets a rest symbol and a fixed vertical offset chosen
 * by its length. Both get their dots. The main constructor makes no stem or tail:
 * checkAndCreateStem and checkAndCreateTail add them later, based on beam, tie and tuplet
 * membership, so Beam should be assigned before they are called. transpose recomputes the vertical
 * offset after the base class changes the pitch.
 */
using System;
using System.Collections.Generic;
using MusicalScore.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using static SolnoLor.MusicalScore.VoiceData.Note;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation {
    /// <summary>
    /// This class is the Graphical representation of a Note.
    /// It holds the X,Y position in terms of spaceUnits and the maximum X 
    /// for the Width.
    /// </summary>
    public class PsGraphicalNote : GraphicalNote {
        /// <summary>
        /// Backing fields for NoteHead, NoteStem and NoteTail. Assign through the properties so
        /// that the previous element's box is detached from its parent.
        /// </summary>
        private Head head;
        private Stem stem;
        private Tail tail;

        /// <summary>
        /// graphicalNoteLength may be null. setGraphicalNoteSymbol then falls back to the base
        /// class's GraphicalNoteLength.
        /// </summary>
        public PsGraphicalNote(Note note, GraphicalVoiceEntry parentVoiceEntry, float betweenStaffLinesDistance, ClefInstruction activeClef, float scalingFactor = 1, OctaveEnum octaveEnum = OctaveEnum.NONE, Fraction graphicalNoteLength = null)
            : base(note, parentVoiceEntry, graphicalNoteLength, scalingFactor)
        {
            // A null Pitch marks a rest. The rest branch builds its own symbol-sized box instead
            // of the plain one below.
            if (note.Pitch != null) {
                this.PositionAndShape = new BoundingBox(this, parentVoiceEntry.PositionAndShape, false);
                // Horizontal offset is 0 relative to the voice entry, so only the vertical
                // staff-space offset separates notes of a chord.
                PositionAndShape.RelativePosition
                    = new PointF_2D(0, calculateNoteYPosition(note.Pitch, activeClef, betweenStaffLinesDistance, octaveEnum));
                  MusicSymbol headSymbol = this.setGraphicalNoteSymbol(graphicalNoteLength, note.HeadShape, note.HeadShapeFilled);
                NoteHead = new Head(this, headSymbol, scalingFactor);
            }
            else {
                // Rest boxes are PsBoundingBox instances, so their size comes from FontInfo for
                // the chosen rest symbol rather than being empty.
                createAndPlaceRestSymbol(parentVoiceEntry.PositionAndShape);
            }

            // Runs for notes and rests alike. With numberOfDots at 0, Dots stays null.
            checkAndCreateDots(this.numberOfDots, scalingFactor);
        }

        /// <summary>
        ///  Constructor for graphical note without source note.
        /// </summary>
        public PsGraphicalNote(Fraction graphicalNoteLength, BoundingBox parentBB, float scalingFactor = 1) 
                                    : base(graphicalNoteLength, parentBB, scalingFactor) {
        
            this.PositionAndShape = new BoundingBox(this, parentBB, false);
            MusicSymbol headSymbol = this.setGraphicalNoteSymbol(graphicalNoteLength);
            NoteHead = new Head(this, headSymbol, scalingFactor);
            // Whole notes and breves never get a stem. Every other head gets one at once, unlike
            // the main constructor, which leaves stems to checkAndCreateStem.
            if( headSymbol != MusicSymbol.ROUND_HEAD && headSymbol != MusicSymbol.BREVE ) {
                NoteStem = new Stem(scalingFactor);
            }

            checkAndCreateDots(this.numberOfDots, scalingFactor);
        }

        /// <summary>
        /// The thresholds are checked from longest to shortest, and the first match wins. For
        /// example, RealValue 0.375 fails 2, 1 and 1/2 but passes 1/4, so it becomes a quarter rest
        /// at 2 staff spaces.
        /// </summary>
        private void createAndPlaceRestSymbol(BoundingBox bb) {
            // Resting symbol.
            float graphicalNoteValue = GraphicalNoteLength.RealValue;
            float yPositionInStaffSpaces;
            if (graphicalNoteValue >= 2) {
                RestSymbol = MusicSymbol.BREVE_REST;
                yPositionInStaffSpaces = 2;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1) {
                RestSymbol = MusicSymbol.WHOLE_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces =  1.25f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1 / 2f) {
                RestSymbol = MusicSymbol.HALF_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces =  1.75f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1 / 4f) {
                RestSymbol = MusicSymbol.QUARTER_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces = 2;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1 / 8f) {
                RestSymbol = MusicSymbol.EIGHTH_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces = 1.5f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1 / 16f) {
                RestSymbol = MusicSymbol.SIXTEENTH_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces = 0.5f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1 / 32f) {
                RestSymbol = MusicSymbol.THIRTYSECOND_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces = 0.5f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else if (graphicalNoteValue >= 1 / 64f) {
                RestSymbol = MusicSymbol.SIXTYFOURTH_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces = -0.5f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
            else {
                RestSymbol = MusicSymbol.WHOLE_REST;
                PositionAndShape = new PsBoundingBox(bb, RestSymbol, this);
                yPositionInStaffSpaces =  1.25f;
                PositionAndShape.RelativePosition = new PointF_2D(0, yPositionInStaffSpaces);
            }
        }

        public NoteState VisualizationState { get; set; }

        /// <summary>
        /// Only createAndPlaceRestSymbol assigns this, so it keeps its default value for pitched
        /// notes.
        /// </summary>
        public MusicSymbol RestSymbol { get; private set; }

        /// <summary>
        /// A note consists of a Head, optionnal Dots and optionnal flags.
        /// </summary>
        public Head NoteHead {
            get {
                return head;
            }
            set {
                // Only the old head is detached. The setter does not attach the new head to this
                // note's box.
                if (head != null) head.PositionAndShape.Parent = null;
                head = value;
            }
        }

        public Stem NoteStem {
            get {
                return stem;
            }
            set {
                if (stem != null)
                {
                    stem.PositionAndShape.Parent = null;
                }
                stem = value;
                if (value != null)
                {
                    // Unlike head and tail, the new stem is reparented to this note's box.
                    // PositionAndShape must therefore exist before a stem is assigned.
                    stem.PositionAndShape.Parent =  PositionAndShape;
                }
            }
        }

        public Tail NoteTail {
            get {
                return tail;
            }
            set {
                if (tail != null) tail.PositionAndShape.Parent = null;
                tail = value;
            }
        }

        public GraphicalBeam Beam { get; set; }

        public GraphicalTuplet Tuplet { get; set; }

        public Accidental Accidental { get; set; }

        public List<Dot> Dots { get; set; }

        public GraphicalLine GraceNoteLine { get; private set; }

        /// <summary>
        /// The new position uses the global BetweenStaffLinesDistance, not the distance passed at
        /// construction. It also resets the horizontal offset to 0.
        /// </summary>
        public override Pitch transpose(KeyInstruction keyInstruction, ClefInstruction activeClef, int halfTones, OctaveEnum octaveEnum) {
            var calculatedPitch = base.transpose(keyInstruction, activeClef, halfTones, octaveEnum);

            this.PositionAndShape.RelativePosition =
                new PointF_2D(0, calculateNoteYPosition(calculatedPitch, activeClef, EngravingRules.Rules.BetweenStaffLinesDistance, octaveEnum));
            return calculatedPitch;

        }

        /// <summary>
        /// Checks if we have to draw a stem and to create the stem, when we have to.
        /// </summary>
        public bool checkAndCreateStem() {
            // Returns true only when a new stem was created. A stem left over from earlier is
            // replaced, not kept.
            bool hasCreatedStem = false;

            // Rests, whole notes and breves never get a stem.
            bool _shouldCreateStem = SourceNote.Pitch != null
                                     && this.head.HeadSymbol != MusicSymbol.ROUND_HEAD
                                     && this.head.HeadSymbol != MusicSymbol.BREVE;

            // if there is no stem to be created, then return;
            if (!_shouldCreateStem) return false;

            // An untied note is tested against the model-level NoteBeam. A tied note is tested
            // against the graphical Beam instead.
            if (SourceNote.NoteTie == null) {

                if (SourceNote.NoteBeam == null) {
                    // The stem is always made with scale 1, whatever scaling factor the head used.
                    // Its colour comes from the voice entry.
                    this.NoteStem = new Stem(1);
                    NoteStem.Color = SourceNote.ParentVoiceEntry.StemColorXml;
                    hasCreatedStem = true;
                }
            }
            else {
                if (Beam == null) {
                    NoteStem = new Stem(1);
                    NoteStem.Color = SourceNote.ParentVoiceEntry.StemColorXml;
                    hasCreatedStem = true;
                }
            }
            return hasCreatedStem;
        }


        /// <summary>
        /// There are two routes to a tail, and both need Beam to be null. A pitched note outside
        /// any tuplet gets one when shorter than a quarter. A tuplet member gets one when its own
        /// entry in the tuplet's Fractions is non-null and below 1/4.
        /// </summary>
        public void checkAndCreateTail(float scalingFactor) {
            // If the directly affiliated note is not member of a beam 
            // (that is also the case if the note is an element of a tuplet).
            if (GraphicalNoteLength < new Fraction(1, 4) && Beam == null && SourceNote.Pitch != null
                && SourceNote.NoteTuplet == null) {
                NoteTail = new Tail(this, scalingFactor);
            }
            else if (Beam == null && SourceNote.NoteTuplet != null
                                  && SourceNote.NoteTuplet.Fractions[SourceNote.NoteTuplet.getNoteIndex(SourceNote)] != null
                                  && SourceNote.NoteTuplet.Fractions[SourceNote.NoteTuplet.getNoteIndex(SourceNote)] < new Fraction(1, 4)) {
                NoteTail = new Tail(this, scalingFactor);
            }
        }

        /// <summary>
        /// Represents logic behind the calculation of the Y position of the notes.
        /// </summary>
        /// <returns>The y position in spaces with regards to the clef and the note Pitch.</returns>
        /// <param name="pitch">Pitch</param>
        /// <param name="clefInstruction">The Clef instruction of the active measure.</param>
        /// <param name="betweenStaffLinesDistance">distance between two adjanced Staff lines</param>
        /// <param name="octaveEnum"></param>
        /// <remarks>For instance, the note CDE and the clef treble,
        /// note C is written on its default position and D and E are note Written with a -half staffline and -1 staffline 
        /// and not written on a stave line </remarks>
        public float calculateNoteYPosition(Pitch pitch, ClefInstruction clefInstruction,
            float betweenStaffLinesDistance, OctaveEnum octaveEnum) {
            // Without a clef, every note sits at offset 0.
            if (clefInstruction == null)
                return 0;
            float noteYposInSpaces;

            // Halves the FundamentalNote enum value and rounds up. For example, value 4 gives 2
            // and value 5 gives 3.
            var int_fund_note = (int)Math.Ceiling((int)pitch.FundamentalNote / 2.0);
            // every octave increases the position by 7
            var noteOctavePosOffset = (pitch.Octave - clefInstruction.ClefPitch.Octave) * 7;

            // The offset is counted in half-staff-space steps, because it is divided by 2 below.
            var deltaYPositionFromReference = int_fund_note + noteOctavePosOffset;
            // Subtraction Cause: the std staff line distance in SVGs is 20px and noteY in Spaces 1 unit -> 10 px
            noteYposInSpaces = clefInstruction.ReferenceCyPosition - deltaYPositionFromReference / 2f;

            // transpose if octaveSignum is set (8va, 8vb, 15ma, 15mb)
            if (octaveEnum != OctaveEnum.NONE) {
                // Each shift is 7 steps of half a space per octave. VA8 adds 3.5, drawing the note
                // one octave lower, while MA15 adds 7 for two octaves. Any other value leaves the
                // position unchanged.
                switch (octaveEnum) {
                    case OctaveEnum.VA8:
                        noteYposInSpaces += 3.5f;
                        break;
                    case OctaveEnum.VB8:
                        noteYposInSpaces -= 3.5f;
                        break;
                    case OctaveEnum.MA15:
                        noteYposInSpaces += 7f;
                        break;
                    case OctaveEnum.MB15:
                        noteYposInSpaces -= 7f;
                        break;
                }
            }

            return noteYposInSpaces;
        }

        /// <summary>
        /// Only a beam reporting isMultiStaff counts. A note with no beam returns false.
        /// </summary>
        public bool hasCrossedBeam() {
            return (Beam != null) && (Beam.isMultiStaff());
        }

        /// <summary>
        /// Builds a fresh list of dotNumber dots, all sharing the same scaling factor.
        /// </summary>
        private void checkAndCreateDots(int dotNumber, float scalingFactor = 1) {
            if (dotNumber > 0) {
                Dots = new List<Dot>();
                for (int counter = 0; counter < dotNumber; counter++) {
                    Dot dot = new Dot(this, scalingFactor);
                    Dots.Add(dot);
                }
            }
        }




        /// <summary>
        /// Returns the symbol and sets nothing itself. For NORMAL heads, length alone decides: 2 or
        /// more gives a breve, 1 or more a round head, 1/2 or more a white head, anything shorter a
        /// black head. headShapeFilled only matters for diamond and triangle.
        /// </summary>
        private MusicSymbol setGraphicalNoteSymbol
            (Fraction graphicalNoteLength = null, NoteHeadShape shape = NoteHeadShape.NORMAL, Boolean headShapeFilled = false) {
            if (graphicalNoteLength == null) {
                graphicalNoteLength = GraphicalNoteLength;
            }
            // A filled flag or a length under 1/2 makes the head black. For example, a DIAMOND at
            // 0.25 becomes DiamondBlackHead, and an unfilled DIAMOND at 0.5 becomes
            // DiamondWhiteHead.
            Boolean blackHead = (headShapeFilled || graphicalNoteLength.RealValue < 0.5f);
            switch (shape) {
                case NoteHeadShape.NORMAL:
                    if (graphicalNoteLength.RealValue >= 2) {
                        return MusicSymbol.BREVE;
                    }
                    if (graphicalNoteLength.RealValue >= 1) {
                        return MusicSymbol.ROUND_HEAD;
                    }
                    else if (graphicalNoteLength.RealValue >= (1 / 2f)) {
                        return MusicSymbol.WHITE_HEAD;
                    }
                    else {
                        return MusicSymbol.BLACK_HEAD;
                    }
                case NoteHeadShape.X:
                    return MusicSymbol.XHead;
                case NoteHeadShape.CIRCLEX:
                    return MusicSymbol.XCircleHead;
                case NoteHeadShape.DIAMOND:
                    if (blackHead) { return MusicSymbol.DiamondBlackHead; }
                    else { return MusicSymbol.DiamondWhiteHead; }
                case NoteHeadShape.TRIANGLE:
                    if (blackHead) { return MusicSymbol.TriangleBlackHead; }
                    else { return MusicSymbol.TriangleWhiteHead; }

                // Any head shape not listed falls back to a black head.
                default:
                    return MusicSymbol.BLACK_HEAD;
            }

        }


        public void CalculateGraceNoteLine() {
            // Fixed endpoints in staff spaces relative to the note. The line runs up and to the
            // right, from (-0.2, -0.7) to (0.8, -1.5).
            PointF_2D relativeStart = new PointF_2D(-.2f, -.7f), relativeEnd = new PointF_2D(.8f, -1.5f);

            GraceNoteLine = new GraphicalLine(relativeStart, relativeEnd, EngravingRules.Rules.GraceLineWidth, 0);
        }
    }
}
