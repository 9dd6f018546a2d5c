using System;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Graphical.SheetData;

namespace SolnoLor.MusicalScore.Graphical
{
    public class EngravingRules
    {
        #region Public

        /// <summary>
        /// Positions of the outermost staff lines, counted in staff spaces from the top. They span
        /// exactly StaffHeight (4 - 0 = 4).
        /// </summary>
        public static readonly float TopStaffLine = 0;
        public static readonly float BottomStaffLine = 4;

        #endregion

        private static EngravingRules rules;
        public static EngravingRules Rules
        {
            // Created lazily on first access without locking, so two threads reading this at once
            // may each build an instance. Changes made through one instance would then be
            // invisible to the other.
            get { return rules != null ? rules : (rules = new EngravingRules()); }
        }

        /// <summary>
        /// Every length below is written as a multiple of this unit, so all values are in staff
        /// spaces. Four units give the five-line StaffHeight, with lines numbered 0 to 4.
        /// </summary>
        private const float unit = 1f;

        #region virtual-spaces are use to define the distance between rendered objects

        /// <summary>
        /// Unlike the lengths around it, this is a plain factor and is not multiplied by unit.
        /// </summary>
        public float SamplingUnit { get; set; } = 3.0f; // performance/precision of unscaled positions of glyphs, relative to staff height => resulting in less zoom

        public float SheetTitleHeight { get; set; } = 4 * unit;

        public float SheetSubtitleHeight { get; set; } = 2 * unit;

        public float SheetMinimumDistanceBetweenTitleAndSubtitle { get; set; } = 1 * unit;

        public float SheetComposerHeight { get; set; } = 2 * unit;

        public float SheetAuthorHeight { get; set; } = 2 * unit;

        public PagePlacementEnum PagePlacement { get; set; } = PagePlacementEnum.Down;
        
        /// <summary>
        /// Set very large so that, in effect, content never overflows onto a second page.
        /// </summary>
        public float PageHeight { get; set; } = 100000f;

        public float PageTopMargin { get; set; } = 5 * unit;

        public float PageBottomMargin { get; set; } = 5 * unit;

        public float PageLeftMargin { get; set; } = 5 * unit;

        public float PageRightMargin { get; set; } = 5 * unit;

        public float TitleTopDistance { get; set; } = 9 * unit;

        public float TitleBottomDistance { get; set; } = 1 * unit;

        public float SystemComposerDistance { get; set; } = 2 * unit;

        public float InstrumentLabelTextHeight { get; set; } = 2 * unit;

        public float SystemDistance { get; set; } = 10 * unit;

        public float SystemLeftMargin { get; set; } = 0 * unit;

        public float SystemRightMargin { get; set; } = 0 * unit;

        public float FirstSystemMargin { get; set; } = 15 * unit;

        public float SystemLabelsRightMargin { get; set; } = 2 * unit;

        public float MinimumAllowedDistanceBetweenSystems { get; set; } = 3 * unit;

        /// <summary>
        /// The maximum optimize factor of the last system, normally this value is a little higher, so that
        /// the other systems can be a little more populated to look more attractive
        /// </summary>
        public float LastSystemMaxScalingFactor { get; set; } = 1.4f;

        // this is used by single staff, multi instruments, bellows-instruments (like piano or organ)

        public float StaffDistance { get; set; } = 7 * unit; // the normal-variation between two following staffs in one system

        /// <summary>
        /// Used between the staves of a single multi-staff instrument, in place of StaffDistance.
        /// </summary>
        public float BetweenStaffDistance { get; set; } = 5 * unit; // bellow distance

        #endregion

        // used by every staff

        public float StaffHeight { get; set; } = 4 * unit;

        public float BetweenStaffLinesDistance { get; set; } = 1 * unit;

        public float BeamWidth { get; set; } = 0.5f * unit;

        /// <summary>
        /// With BeamWidth 0.5 the step from one beam to the next is 0.5 + 0.333 = 0.833 staff
        /// spaces, so three beams cover about 2.17.
        /// </summary>
        public float BeamSpaceWidth { get; set; } = 0.3333333E0f * unit;

        /// <summary>
        /// The maximum length of the part of the beam that goes to the next note head. 
        /// Is is normally equal to two adjacent note head's center difference, but can be less if it is not needed.
        /// </summary>
        public float BeamForwardLength { get; set; } = 0.8f * unit;

        /// <summary>
        /// The distance between symbols in a clef or a key, if there are more than one, e.g. flats, sharps
        /// </summary>
        public float BetweenKeySymbolsDistance { get; set; } = 0.2f * unit;

        /// <summary>
        /// The placement of other symbols depend on this distance. e.g. inStaffClefs, rhythms, barlines, 
        /// </summary>
        public float ClefLeftMargin { get; set; } = 0.5f * unit;

        public float ClefRightMargin { get; set; } = 0.75f * unit;

        public float KeyRightMargin { get; set; } = 0.75f * unit;

        public float RhythmRightMargin { get; set; } = 1.25f * unit;

        /// <summary>
        /// Plain multipliers such as this, GraceNoteScalingFactor and StaccatoScalingFactor have no
        /// unit and scale glyph size.
        /// </summary>
        public float InStaffClefScalingFactor { get; set; } = 0.8f;

        public float DistanceBetweenNaturalAndSymbolWhenCancelling { get; set; } = 0.4f * unit;

        public float LedgerLineLength { get; set; } = 1.8f * unit;

        public float MeasureLeftMargin { get; set; } = 0.7f * unit;

        public float MeasureRightMargin { get; set; } = 0 * unit;

        public float DistanceBetweenLastInstructionAndRepetitionBarline { get; set; } = 1 * unit;

        public float ArpeggioDistance { get; set; } = 0.6f * unit;

        public float IdealStemLength { get; set; } = 3 * unit;

        public float StemNoteHeadBorderYOffset { get; set; } = 0.2f * unit;

        public float StemWidth { get; set; } = 0.13f * unit;

        public float StemMargin { get; set; } = 0.2f * unit;

        /// <summary>
        /// The stem length stays between these bounds, with IdealStemLength (3) sitting between 2.5
        /// and 4.5.
        /// </summary>
        public float StemMinLength { get; set; } = 2.5f * unit;

        public float StemMaxLength { get; set; } = 4.5f * unit;

        /// <summary>
        /// The max of the slope of the beam line, in degrees
        /// </summary>
        public float BeamSlopeMaxAngle { get; set; } = 10;

        /// <summary>
        /// The min allowed distance between a note head and the following beam line independent of bowing
        /// </summary>
        public float StemMinAllowedDistanceBetweenNoteHeadAndBeamLine { get; set; } = 1 * unit;

        public float GraceNoteScalingFactor { get; set; } = 0.6f;

        public float GraceNoteXOffset { get; set; } = 0.2f * unit;

        public float WedgeOpeningLength { get; set; } = 1.2f * unit;

        public float WedgeMeasureEndOpeningLength { get; set; } = 0.75f * unit;

        public float WedgeMeasureBeginOpeningLength { get; set; } = 0.75f * unit;

        /// <summary>
        /// The default distance between the manually placed above wedge instruction
        /// </summary>
        public float WedgePlacementAboveY { get; set; } = -1.5f * unit;

        /// <summary>
        /// The default distance between the manually placed below wedge instruction
        /// </summary>
        public float WedgePlacementBelowY { get; set; } = 1.5f * unit;

        public float WedgeHorizontalMargin { get; set; } = 0.6f * unit;

        public float WedgeVerticalMargin { get; set; } = 0.5f * unit;

        public float DistanceOffsetBetweenTwoHorizontallyCrossedWedges { get; set; } = 0.3f * unit;

        /// <summary>
        /// The short wedges in the soft dynamics are limited to a min threshold
        /// </summary>
        public float WedgeMinLength { get; set; } = 2 * unit;

        public float DistanceBetweenAdjacentDynamics { get; set; } = 0.75f * unit;

        /// <summary>
        /// When tempo instruction ends with a continuous dynamic, the displayed musical symbol continues for as much next measures a the 
        /// tempoChangeMeasureValidity value says. 
        /// </summary>
        public int TempoChangeMeasureValidity { get; set; } = 5;

        public float TempoContinousFactor { get; set; } = 0.7f;

        public float StaccatoScalingFactor { get; set; } = 0.8f;

        public float BetweenDotsDistance { get; set; } = 0.8f * unit;

        public float OrnamentAccidentalScalingFactor { get; set; } = 0.65f;

        public float ChordSymbolTextHeight { get; set; } = 2 * unit;

        public float FingeringLabelFontHeight { get; set; } = 1.7f * unit;

        public float MeasureNumberLabelHeight { get; set; } = 1.5f * unit;

        /// <summary>
        /// The distance between the measure number and the left side of the measure
        /// </summary>
        public int MeasureNumberLabelOffset { get; set; } = 2;

        public float TupletNumberLabelHeight { get; set; } = 1.5f * unit;

        public float TupletNumberYOffset { get; set; } = 1.5f * unit;

        public float LabelMarginBorderFactor { get; set; } = 0.1f;

        public float TupletVerticalLineLength { get; set; } = 0.5f * unit;

        public float RepetitionEndingLabelHeight { get; set; } = 2 * unit;

        /// <summary>
        /// The label text must be placed a small distance right of the 1st horizontal line
        /// </summary>
        public float RepetitionEndingLabelXOffset { get; set; } = 0.5f * unit;

        /// <summary>
        /// The label text must be placed a small distance above the 1st horizontal line
        /// </summary>
        public float RepetitionEndingLabelYOffset { get; set; } = 0.3f * unit;

        /// <summary>
        /// The line must be placed a distance below the 1st horizontal line
        /// </summary>
        public float RepetitionEndingLineYLowerOffset { get; set; } = 0.5f * unit;

        /// <summary>
        /// The line must be placed a distance above the 2nd horizontal line
        /// </summary>
        public float RepetitionEndingLineYUpperOffset { get; set; } = 0.3f * unit;

        public float LyricsHeight { get; set; } = 2 * unit;

        public float VerticalBetweenLyricsDistance { get; set; } = 0.5f * unit;

        public float BetweenSyllabelMaximumDistance { get; set; } = 10f * unit;

        public float MinimumDistanceBetweenDashes { get; set; } = 4 * unit;

        public float TieGhostObjectWidth { get; set; } = 0.75f * unit;

        public float TieYPositionOffsetFactor { get; set; } = 0.3f;

        public float MinimumNeededXspaceForTieGhostObject { get; set; } = 1 * unit;

        public float TieHeightMinimum { get; set; } = 0.28f * unit;

        public float TieHeightMaximum { get; set; } = 1.2f * unit;

        /// <summary>
        /// The linear geometrical tie-height-function's slope
        /// </summary>
        public float TieHeightInterpolationK { get; set; } = 0.0288f * unit;

        /// <summary>
        /// The linear geometrical tie-height-function's constant
        /// </summary>
        public float TieHeightInterpolationD { get; set; } = 0.136f * unit;

        public float SlurNoteHeadYOffset { get; set; } = 0.5f * unit;

        public float SlurStemXOffset { get; set; } = 0.3f * unit;

        /// <summary>
        /// The max value of the start or stop angle's sin in degree of the slur marks
        /// </summary>
        public float SlurSlopeMaxAngle { get; set; } = 15;

        /// <summary>
        /// The min value of the start or stop angle's tangent in degree of the slur marks
        /// </summary>
        public float SlurTangentMinAngle { get; set; } = 30;

        /// <summary>
        /// The max value of the start or stop angle's tangent in degree of the slur marks
        /// </summary>
        public float SlurTangentMaxAngle { get; set; } = 80;

        /// <summary>
        /// The staff-entries with the same starting-point all have the same height but the curvature is different
        /// </summary>
        public float SlursStartingAtSameStaffEntryYOffset { get; set; } = 0.8f * unit;

        public float InstantaniousTempoTextHeight { get; set; } = 2.3f * unit;

        public float ContinuousDynamicTextHeight { get; set; } = 2.3f * unit;

        public float MoodTextHeight { get; set; } = 2.3f * unit;

        public float ContinuousTempoTextHeight { get; set; } = 2.3f * unit;

        public float UnknownTextHeight { get; set; } = 2 * unit;

        /// <summary>
        /// The staff's line width
        /// </summary>
        public float StaffLineWidth { get; set; } = 0.12f * unit;

        /// <summary>
        /// The short additional lines at beginning or bottom of the staff are a little different in width
        /// </summary>
        public float LedgerLineWidth { get; set; } = 0.12f * unit;

        public float WedgeLineWidth { get; set; } = 0.12f * unit;

        public float TupletLineWidth { get; set; } = 0.12f * unit;

        public float LyricUnderscoreLineWidth { get; set; } = 0.12f * unit;

        public float SystemThinLineWidth { get; set; } = 0.12f * unit;

        public float SystemBoldLineWidth { get; set; } = 0.5f * unit;

        public float SystemRepetitionEndingLineWidth { get; set; } = 0.12f * unit;

        public float SystemDotWidth { get; set; } = 0.2f * unit;

        /// <summary>
        /// The distance between the two thin bold vertical lines
        /// </summary>
        public float DistanceBetweenVerticalSystemLines { get; set; } = 0.35f * unit;

        public float DistanceBetweenDotAndLine { get; set; } = 0.7f * unit;

        public float GraceLineWidth
        {
            // Derived rather than stored, so it follows later changes to either factor: 0.12 * 0.6
            // = 0.072 by default.
            get { return this.StaffLineWidth * this.GraceNoteScalingFactor; } 
        }

        public float OctaveShiftLineWidth { get; set; } = 0.12f * unit;

        public float OctaveShiftVerticalLineLength { get; set; } = 1 * unit;

        /// <summary>
        /// This is the widest header a measure can need: clef, time signature, seven sharps and the
        /// three margins. With no font loaded, or if a glyph lookup throws, only the margins count,
        /// giving 0.5 + 0.75 + 0.75 + 1.25 = 3.25.
        /// </summary>
        public float MaxInstructionsConstValue
        {
            get
            {
                float result = this.ClefLeftMargin + this.ClefRightMargin + this.KeyRightMargin + this.RhythmRightMargin;
                if (FontInfo.Info != null)
                {
                    try
                    {
                        result += FontInfo.Info.getBoundingBox(MusicSymbol.G_CLEF).Width + 
                            FontInfo.Info.getBoundingBox(MusicSymbol.FOUR).Width + 
                            FontInfo.Info.getBoundingBox(MusicSymbol.SHARP).Width * 7;
                    }
                    catch (Exception E)
                    {
                        // A failed glyph lookup is logged and the margins-only result is returned,
                        // so layout continues without the glyph widths.
                        Logger.DefaultLogger.logError(LogLevel.Debug, "EngravingRules()", E);
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// When calculating the position of symbols in a staff-measure, try to use the height of this minimum distance between staff lines.
        /// The EngravingRules might be applied createCopy object.
        /// </summary>
        public float MinimumStaffLineDistance { get; set; } = 1 * unit;
        public float MarkedAreaXDisplacement { get; set; } = 0.5f * unit;
        public float MarkedAreaYStartPosition { get; set; } = -2 * unit;
        public float MarkedAreaYAdditionalEndPosition { get; set; } = 2 * unit;
        public float MarkedAreaLabelFontHeight { get; set; } = 1.5f * unit;
        public float CommentLabelFontHeight { get; set; } = 1.5f * unit;

        /// <summary>
        /// Measured in Stem width
        /// </summary>
        public float MinimumCrossedBeamDifferenceMargin { get; set; } = 0.0001f * unit;

        public float DisplacedNoteMargin { get; set; } = 0.1f * unit;

        public float MinNoteDistance { get; set; } = 2f * unit;
        /// <summary>
        /// Is this measured measure content objects to avoid their overlapping in a single measure (const time?);
        /// If this value is set to negative, no check is needed
        /// </summary>
        public int SubMeasureXSpacingThreshold { get; set; } = 35;

        public float MeasureDynamicsMaxScalingFactor { get; set; } = 2.5f;

        /// <summary>
        /// Private so that the only instance is obtained through Rules.
        /// </summary>
        private EngravingRules()
        {
        }
    }
}
