/*
 * Builds the graphical form of a music sheet and positions it on pages. prepareGraphicalMusicSheet
 * creates graphical measures, staff entries, voice entries and notes for every source measure and
 * staff. Accidental calculators, active clefs, open octave shifts and open lyric words carry that
 * state from one measure into the next. calculate then tears down any earlier systems, rebuilds
 * ties, computes horizontal widths, and builds systems and pages. It then places beams, rests,
 * ties, lyrics, expressions, brackets and page labels in a fixed order through abstract and
 * virtual hooks that subclasses fill in. A lead sheet skips most symbol steps and flattens every
 * note to y 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolnoLor.Common;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.Lyrics;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.MusicSource;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using ContinuousExpressions = SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

namespace SolnoLor.MusicalScore.Graphical {
    /// <summary>
    /// Subclasses supply the symbol-specific geometry; this base class fixes the order in which
    /// creation and layout steps run and keeps the shared bookkeeping lists.
    /// </summary>
    public abstract class MusicSheetCalculator {
        public MusicSheetCalculator(IGraphicalSymbolFactory symbolFactory) {
            this.symbolFactory = symbolFactory;
        }

        /// <summary>
        /// Static, so one instance serves every calculator. When it is null, createGraphicalMeasure
        /// leaves the active key untransposed, but checkNoteForAccidental still transposes each
        /// note's pitch.
        /// </summary>
        public static ITransposeCalculator TransposeCalculator;

        /// <summary>
        /// Static backing field for TextMeasurer, so a value set once is seen by every calculator
        /// instance.
        /// </summary>
        protected static ITextMeasurer textMeasurer;

        /// <summary>
        /// Staff entries that currently hold graphical ties, each listed at most once because of
        /// the Contains checks in handleTie and calculateTieCurves. clearRecreatedObjects empties
        /// the ties of every entry listed here, so a repeated calculate rebuilds ties instead of
        /// stacking duplicates.
        /// </summary>
        protected readonly List<GraphicalStaffEntry> staffEntriesWithGraphicalTies = new List<GraphicalStaffEntry>();

        /// <summary>
        /// Filled by calculateOrnaments with each staff entry at most once. It is cleared only in
        /// prepareGraphicalMusicSheet, not in calculate, so a repeated layout pass adds only
        /// entries that are not already present.
        /// </summary>
        protected readonly List<GraphicalStaffEntry> staffEntriesWithOrnaments =
            new List<GraphicalStaffEntry>();

        /// <summary>
        /// Nothing in this class adds to it. prepareGraphicalMusicSheet empties it before each
        /// build so subclasses that fill it start from an empty list.
        /// </summary>
        protected readonly List<GraphicalStaffEntry> staffEntriesWithChordSymbols =
            new List<GraphicalStaffEntry>();

        /// <summary>
        /// Staff lines that received at least one lyric underscore line or dash label, each listed
        /// once; it is cleared in prepareGraphicalMusicSheet.
        /// </summary>
        protected readonly List<StaffLine> staffLinesWithLyricWords = new List<StaffLine>();

        /// <summary>
        /// Assigned in initialize and read by almost every method, so initialize must run before
        /// any other member that touches the sheet.
        /// </summary>
        protected GraphicalMusicSheet graphicalMusicSheet;

        /// <summary>
        /// holds all engraving parameters which defines the layout of a music sheet rendering
        /// </summary>
        protected EngravingRules rules;

        /// <summary>
        /// Creates every graphical measure, staff entry, voice entry, note, grace note, in-staff
        /// clef, chord symbol and technical instruction made here. It is also handed to each
        /// AccidentalCalculator and to the MusicSystemBuilder.
        /// </summary>
        protected IGraphicalSymbolFactory symbolFactory;

        /// <summary>
        /// Static accessor, so setting it on any instance or through the type changes it for all
        /// calculators.
        /// </summary>
        public static ITextMeasurer TextMeasurer {
            get => textMeasurer;
            set => textMeasurer = value;
        }

        /// <summary>
        /// When true, beams, tuplets, rest optimization, articulation, ties, slurs, ornaments,
        /// dynamics, octave shifts, word repetitions, tempo expressions and brackets are skipped,
        /// and resetYPositionForLeadSheet forces note y positions to 0.
        /// </summary>
        protected bool LeadSheet => graphicalMusicSheet.LeadSheet;

        /// <summary>
        /// The rules are read from the parent sheet before either pass because both use them.
        /// prepareGraphicalMusicSheet must finish first since calculate reads the MeasureList and
        /// vertical containers that it builds.
        /// </summary>
        public virtual void initialize(GraphicalMusicSheet graphicalMusicSheet) {
            this.graphicalMusicSheet = graphicalMusicSheet;
            rules = graphicalMusicSheet.ParentMusicSheet.Rules;
            prepareGraphicalMusicSheet();
            calculate();
        }

        /// <summary>
        /// Rebuilds every graphical object from the source measures. The tracking lists are emptied
        /// and the sheet reinitialized first, then source measures are processed strictly in order
        /// because per-staff accidental, clef, lyric and octave-shift state is passed from each
        /// measure to the next.
        /// </summary>
        public virtual void prepareGraphicalMusicSheet() {
            graphicalMusicSheet.SystemImages.Clear();
            MusicSheet musicSheet = graphicalMusicSheet.ParentMusicSheet;

            // When the last instrument's Id equals -2, its notes get their HalfTone recomputed
            // from pitch and sheet transpose before any graphical objects exist.
            if (musicSheet.Instruments.Last().Id == -2) {
                transposeChordsInstrument(musicSheet);
            }

            staffEntriesWithGraphicalTies.Clear();
            staffEntriesWithOrnaments.Clear();
            staffEntriesWithChordSymbols.Clear();
            staffLinesWithLyricWords.Clear();
            graphicalMusicSheet.initialize();
            List<List<GraphicalMeasure>> mList = graphicalMusicSheet.MeasureList;
            // One calculator per staff of the first source measure, seeded with that measure's
            // key; later code indexes this list by staff index.
            List<AccidentalCalculator> accidentalCalculators = createAccidentalCalculators();
            List<ClefInstruction> activeClefs = graphicalMusicSheet.initializeActiveClefs();
            List<LyricWord> openLyricWords = new List<LyricWord>();
            int numStaves = musicSheet.getCompleteNumberOfStaves();
            // The capacity argument alone leaves Count at 0, so the loop adds one null per staff;
            // afterwards each staff has a slot, and null means no octave shift is open on that
            // staff.
            List<OctaveShiftParams> openOctaveShifts = new List<OctaveShiftParams>(numStaves);
            for (int i = 0; i < numStaves; i++) {
                openOctaveShifts.Add(null);
            }

            // Each iteration appends one list holding one graphical measure per staff, so
            // MeasureList[i][j] is source measure i on staff j.
            for (int measureIndex = 0, measureListSize = musicSheet.SourceMeasures.Count;
                 measureIndex < measureListSize;
                 measureIndex++) {
                SourceMeasure sourceMeasure = musicSheet.SourceMeasures[measureIndex];
                List<GraphicalMeasure> measureList = createGraphicalMeasuresForSourceMeasure(sourceMeasure,
                    accidentalCalculators, openLyricWords, openOctaveShifts, activeClefs);
                mList.Add(measureList);
            }

            // Order matters: staff and voice entries are laid out first, then entries are grouped
            // into vertical containers by timestamp, and only then are the containers numbered,
            // since later code such as calculateLyricExtend steps through containers by Index.
            handleStaffEntries();
            calculateVerticalContainersList();
            setIndecesToVerticalGraphicalContainers();
        }

        /// <summary>
        /// Only the last staff entry of each vertical container is touched, which is the last
        /// staff's slot; null slots are skipped. For example, if getHalfTone returns 60 and the
        /// sheet Transpose is 2, the note's HalfTone becomes 62.
        /// </summary>
        private static void transposeChordsInstrument(MusicSheet musicSheet) {
            foreach (var sourceMeasure in musicSheet.SourceMeasures) {
                foreach (var container in sourceMeasure.VerticalSourceStaffEntryContainers) {
                    var staffEntry = container.StaffEntries[container.StaffEntries.Count - 1];
                    if (staffEntry == null) {
                        continue;
                    }

                    foreach (var voiceEntry in staffEntry.VoiceEntries) {
                        foreach (var note in voiceEntry.Notes) {
                            note.HalfTone = note.Pitch.getHalfTone() + musicSheet.Transpose;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Layout pass that can be repeated on a prepared sheet. Pages, systems and staff lines
        /// from a previous run are torn down and old ties removed before ties are rebuilt, so
        /// nothing is duplicated. Label sizes must be known before calculateXLayout because the
        /// widest instrument name feeds the minimum system width.
        /// </summary>
        public virtual void calculate() {
            clearSystemsAndMeasures();
            clearRecreatedObjects();
            createGraphicalTies();
            calculateSheetLabelBoundingBoxes();
            calculateXLayout(graphicalMusicSheet, maxInstrNameLabelLength());
            // Pages were already cleared by clearSystemsAndMeasures; this clears them again right
            // before the system builder creates new ones.
            graphicalMusicSheet.MusicPages.Clear();
            calculateMusicSystems();
            // Only the final page gets the extra 20 units of bottom margin.
            graphicalMusicSheet.MusicPages.Last().PositionAndShape.BorderMarginBottom += 20;
            // Runs last so absolute positions are derived from the finished relative layout of
            // every page, system and symbol.
            GraphicalMusicSheet.transformRelativeToAbsolutePosition(graphicalMusicSheet);
        }

        /// <summary>
        /// For each measure row (all staves of one source measure) the subclass returns a width.
        /// That width becomes every staff's minimum staff entry width, and the widest row, scaled
        /// by 1.2 plus instruction space, is the minimum system width. Only the first row also adds
        /// the instrument label length. Example: first row 40, labels 15, instructions 10 gives 40
        /// × 1.2 + 15 + 10 = 73; a second row of 60 gives 60 × 1.2 + 10 = 82, so the result is 82.
        /// </summary>
        public void calculateXLayout(GraphicalMusicSheet graphicalMusicSheet, float maxInstrNameLabelLength) {
            float minimumWidth = 0;
            float maxInstructionsSymbolsWidth = rules.MaxInstructionsConstValue;

            // An empty measure list leaves the minimum width at 0.
            if (this.graphicalMusicSheet.MeasureList.Count > 0) {
                List<GraphicalMeasure> firstMeasureList = this.graphicalMusicSheet.MeasureList[0];

                float xCoordSum = calculateMeasureXLayout(firstMeasureList);
                setMeasuresMinStaffEntriesWidth(firstMeasureList, xCoordSum);
                minimumWidth = xCoordSum * 1.2f + maxInstrNameLabelLength + maxInstructionsSymbolsWidth;

                for (int i = 1; i < this.graphicalMusicSheet.MeasureList.Count; i++) {
                    List<GraphicalMeasure> mList = this.graphicalMusicSheet.MeasureList[i];
                    xCoordSum = calculateMeasureXLayout(mList);
                    setMeasuresMinStaffEntriesWidth(mList, xCoordSum);
                    minimumWidth = Math.Max(minimumWidth, xCoordSum * 1.2f + maxInstructionsSymbolsWidth);
                }
            }

            this.graphicalMusicSheet.MinAllowedSystemWidth = minimumWidth;
        }

        /// <summary>
        /// Returns the summed horizontal extent of one measure row; calculateXLayout stores it as
        /// each measure's minimumStaffEntriesWidth.
        /// </summary>
        protected abstract float calculateMeasureXLayout(List<GraphicalMeasure> measures);

        /// <summary>
        /// Called once by calculateMusicSystems, after comments and before marked areas, system
        /// labels, brackets and border calculation.
        /// </summary>
        protected abstract void calculateSystemYLayout();

        /// <summary>
        /// Called at the start of every createGraphicalMeasuresForSourceMeasure, before any staff
        /// of that source measure is built.
        /// </summary>
        protected abstract void initGraphicalMeasuresCreation();

        /// <summary>
        /// For every lyric entry in the given staff entries: an entry that belongs to a word and is
        /// not that word's last syllable gets dashes toward the next syllable, and an entry whose
        /// source has Extend set gets an underscore line. An entry can receive both.
        /// </summary>
        protected void calculateLyricsExtendsAndDashes(List<GraphicalStaffEntry> lyricsStaffEntries) {
            for (int i = 0, lyricsStaffEntriesCount = lyricsStaffEntries.Count;
                 i < lyricsStaffEntriesCount;
                 i++) {
                GraphicalStaffEntry gse = lyricsStaffEntries[i];
                for (int j = 0; j < gse.LyricsEntries.Count; j++) {
                    GraphicalLyricEntry graphicalLyricEntry = gse.LyricsEntries[j];

                    // ReferenceEquals compares with the word's final graphical entry by identity,
                    // so only the last syllable of a word is excluded from dash drawing.
                    if (graphicalLyricEntry.ParentLyricWord != null &&
                        !ReferenceEquals(graphicalLyricEntry.ParentLyricWord.GraphicalLyricsEntries.Last(),
                            graphicalLyricEntry)) {
                        calculateSingleLyricWord(graphicalLyricEntry);
                    }

                    if (graphicalLyricEntry.GetLyricsEntry.Extend) {
                        calculateLyricExtend(graphicalLyricEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the ties from every tracked staff entry and forgets the entries;
        /// createGraphicalTies refills both afterwards.
        /// </summary>
        protected virtual void clearRecreatedObjects() {
            for (int i = 0, staffEntriesWithGraphicalTiesCount = staffEntriesWithGraphicalTies.Count;
                 i < staffEntriesWithGraphicalTiesCount;
                 i++) {
                GraphicalStaffEntry gse = staffEntriesWithGraphicalTies[i];
                gse.GraphicalTies.Clear();
            }

            staffEntriesWithGraphicalTies.Clear();
        }

        /// <summary>
        /// Empty hook, called from createGraphicalMeasure only when the source staff entry has a
        /// Link, after its linked notes were collected; the list is shared by all staves of one
        /// source measure.
        /// </summary>
        protected virtual void handleStaffEntryLink(GraphicalStaffEntry graphicalStaffEntry,
            List<StaffEntryLink> staffEntryLinks) {
        }

        // MusicSystems -------------------------------------------------------------------------------------------------------
        protected virtual void calculateMusicSystems() {
            // Without a measure list no systems are built and pages stay empty.
            List<List<GraphicalMeasure>> measureList = graphicalMusicSheet.MeasureList;
            if (measureList == null) {
                return;
            }

            // Copies each row keeping only visible measures, so hidden staves drop out before
            // systems are built; rows here can be shorter than the rows of MeasureList.
            List<List<GraphicalMeasure>> mList = new List<List<GraphicalMeasure>>();
            for (int i = 0, measureListCount = measureList.Count; i < measureListCount; i++) {
                List<GraphicalMeasure> measures = measureList[i];
                List<GraphicalMeasure> mListInner = new List<GraphicalMeasure>();
                for (int j = 0, measuresCount = measures.Count; j < measuresCount; j++) {
                    GraphicalMeasure graphicalMeasure = measureList[i][j];
                    if (graphicalMeasure.isVisible()) {
                        mListInner.Add(graphicalMeasure);
                    }
                }

                mList.Add(mListInner);
            }

            int numOfMeasuresPerStaff = 0;
            // The count comes from the first row only, and Math.Max against 0 just yields that
            // count. If the first row has no visible measure, the method returns before any page
            // is created.
            List<GraphicalMeasure> firstMeasureList = mList[0];
            numOfMeasuresPerStaff = Math.Max(firstMeasureList.Count, numOfMeasuresPerStaff);

            if (numOfMeasuresPerStaff == 0) {
                return;
            }

            // The builder creates the pages, systems and staff lines that every following loop
            // iterates, so all steps below must come after buildMusicSystems.
            MusicSystemBuilder builder = new MusicSystemBuilder();
            builder.initialize(graphicalMusicSheet, mList, numOfMeasuresPerStaff, symbolFactory);
            builder.buildMusicSystems();
            // Beams, rests, articulation marks and tie curves are laid out before the sky and
            // bottom lines are computed; tuplet numbers and slurs come right after.
            if (!LeadSheet) {
                calculateBeams();
                optimizeRestPlacement();
                layoutStaffEntryArticulationMarks();
                calculateTieCurves();
            }

            calculateSkyBottomLines();
            calculateTupletNumbers();
            if (!LeadSheet) {
                calculateSlurs();
            }

            // Measure number placement runs per system once slurs are done and before ornaments.
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count;
                 i < i1;
                 i++) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count;
                     j < i2;
                     j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    calculateMeasureNumberPlacement(musicSystem);
                }
            }

            if (!LeadSheet) {
                calculateOrnaments();
            }

            // Sky and bottom lines are written to the staff line borders after ornaments and
            // before chord symbols, dynamics, octave shifts, repetitions, tempo, lyrics and mood
            // expressions are placed.
            setSkyBottomLinesToStafflineBorders();
            calculateChordSymbols();
            if (!LeadSheet) {
                calculateDynamicExpressions();
                optimizeStaffLineDynamicExpressionsPositions();
                calculateOctaveShifts();
                calculateWordRepetitionInstructions();
            }
            calculateRepetitionEndings();
            if (!LeadSheet) {
                calculateTempoExpressions();
            }
            calculateLyricsPosition();
            calculateMoodAndUnknownExpressions();

            // Staff line borders are refreshed once all symbols above are placed and before
            // comments and the vertical system layout run.
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count;
                 i < i1;
                 i++) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count;
                     j < i2;
                     j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0, i3 = musicSystem.StaffLines.Count;
                         k < i3;
                         k++) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        updateStaffLineBorders(staffLine);
                    }
                }
            }

            calculateComments();
            calculateSystemYLayout();
            calculateMarkedAreas();
            // Per page: first finishes each system's labels, lines and brackets and computes its
            // borders, then shifts all systems vertically and adds click areas, then places page
            // labels.
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count;
                 i < i1;
                 i++) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count;
                     j < i2;
                     j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    musicSystem.setMusicSystemLabelsYPosition();
                    // A normal sheet gets the left system line, vertical line objects, instrument
                    // and group brackets and aligned begin instructions on every system; a lead
                    // sheet gets only the left line, and only on the first system of each page.
                    if (!LeadSheet) {
                        musicSystem.createSystemLeftLine(rules.SystemThinLineWidth,
                            rules.SystemLabelsRightMargin);
                        musicSystem.setYPositionsToVerticalLineObjectsAndCreateLines(rules);
                        musicSystem.createInstrumentBrackets(graphicalMusicSheet.ParentMusicSheet.Instruments,
                            rules.StaffHeight);
                        musicSystem.createGroupBrackets(graphicalMusicSheet.ParentMusicSheet.InstrumentalGroups, rules.StaffHeight);
                        musicSystem.alignBeginInstructions();
                    }
                    else if (ReferenceEquals(musicSystem, musicSystem.Parent.MusicSystems[0])) {
                        musicSystem.createSystemLeftLine(rules.SystemThinLineWidth,
                            rules.SystemLabelsRightMargin);
                    }

                    // Borders are computed after lines and brackets exist so they enclose them;
                    // the vertical shift below reads the first system's BorderTop.
                    musicSystem.calculateBorders(rules);
                }

                // Subtracting the first system's top border from every system moves that top to y
                // 0 while keeping the spacing between systems. Example: with BorderTop −8, a
                // system at y 30 moves to 38.
                float ydiff = musicPage.MusicSystems[0].PositionAndShape.BorderTop;

                for (int j = 0, i2 = musicPage.MusicSystems.Count;
                     j < i2;
                     j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    PointF_2D newCenter =
                        new PointF_2D(musicSystem.PositionAndShape.RelativePosition.X,
                            musicSystem.PositionAndShape.RelativePosition.Y - ydiff);
                    musicSystem.PositionAndShape.RelativePosition = newCenter;
                    for (int k = 0, i3 = musicSystem.StaffLines.Count;
                         k < i3;
                         k++) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        staffLine.addActivitySymbolClickArea();
                    }

                    // After click areas are added, every system's left border and left margin are
                    // fixed at −5.
                    musicSystem.PositionAndShape.BorderLeft = musicSystem.PositionAndShape.BorderMarginLeft = -5;
                }

                // Title, subtitle, composer and lyricist labels go on the first page only.
                if (ReferenceEquals(musicPage, graphicalMusicSheet.MusicPages[0])) {
                    calculatePageLabels(musicPage);
                }

                // Runs after systems are shifted and labels added so the page's top and bottom
                // borders include them.
                musicPage.PositionAndShape.calculateTopBottomBorders();
            }
        }

        /// <summary>
        /// Empty hook, called once per staff line by setSkyBottomLinesToStafflineBorders.
        /// </summary>
        protected virtual void setSkyBottomLineToStafflineBorders(StaffLine staffLine) {
        }

        /// <summary>
        /// Empty hook, called once per staff line by calculateSkyBottomLines.
        /// </summary>
        protected virtual void calculateSkyBottomLine(StaffLine staffLine) {
        }

        /// <summary>
        /// Empty hook, run after calculateSystemYLayout.
        /// </summary>
        protected virtual void calculateMarkedAreas() {
        }

        protected virtual void calculateComments() {
        }

        /// <summary>
        /// Empty hook, run right after calculateDynamicExpressions and only outside a lead sheet.
        /// </summary>
        protected virtual void optimizeStaffLineDynamicExpressionsPositions() {
        }

        protected virtual void calculateChordSymbols() {
        }

        /// <summary>
        /// Empty hook, called for every staff entry by calculateBeams inside a try block, so an
        /// exception here skips only that entry.
        /// </summary>
        protected virtual void layoutBeams(GraphicalStaffEntry staffEntry) {
        }

        /// <summary>
        /// Empty hook, called only for graphical voice entries whose source voice entry has at
        /// least one articulation.
        /// </summary>
        protected virtual void layoutArticulationMarks(
            List<Articulation> articulations,
            GraphicalVoiceEntry graphicalVoiceEntry) {
        }

        /// <summary>
        /// Empty hook, called by calculateOrnaments for voice entries with an ornament container,
        /// except on staff entries of a tied voice entry whose timestamp differs from the voice
        /// entry's.
        /// </summary>
        protected virtual void layoutOrnament(
            OrnamentContainer ornaments,
            VoiceEntry voiceEntry,
            GraphicalStaffEntry graphicalStaffEntry) {
        }

        /// <summary>
        /// Empty hook, reached from optimizeRestNotePlacement for a single-voice rest whose
        /// previous and next staff entries carry notes of the same beam.
        /// </summary>
        protected virtual void calculateRestNotePlacementWithinGraphicalBeam(
            GraphicalStaffEntry graphicalStaffEntry,
            GraphicalNote restNote,
            GraphicalNote previousNote,
            GraphicalStaffEntry nextStaffEntry,
            GraphicalNote nextNote) {
        }

        protected virtual void calculateTupletNumbers() {
        }

        protected virtual void calculateSlurs() { }

        /// <summary>
        /// Empty hook, called only by calculateFingering with one fresh SkyBottomLineCalculator per
        /// staff line and the measure's relative position.
        /// </summary>
        protected virtual void layoutFingering(StaffLine staffLine, SkyBottomLineCalculator skyBottomLineCalculator,
            GraphicalStaffEntry staffEntry, PointF_2D measureRelativePosition) {
        }

        /// <summary>
        /// Empty hook, called for multi-expressions that hold an instantaneous dynamic or start a
        /// continuous dynamic, on visible instruments only.
        /// </summary>
        protected virtual void
            calculateDynamicExpressionsForMultiExpression(MultiExpression multiExpression, int measureIndex,
                int staffIndex) {
        }

        /// <summary>
        /// Empty hook, called once per top-level repetition of the sheet.
        /// </summary>
        protected virtual void calcGraphicalRepetitionEndingsRecursively(Repetition repetition) {
        }

        protected virtual void layoutSingleRepetitionEnding(GraphicalMeasure start, GraphicalMeasure end,
            string numberText,
            float offset, bool leftOpen, bool rightOpen) {
        }

        /// <summary>
        /// Empty hook, called once per tempo expression of each source measure; tempo is handled
        /// per measure, not per staff.
        /// </summary>
        protected virtual void calculateTempoExpressionsForMultiTempoExpression(
            SourceMeasure sourceMeasure,
            MultiTempoExpression multiTempoExpression,
            int measureIndex) {
        }

        /// <summary>
        /// Tears the layout down bottom-up. For every measure the first and last instruction staff
        /// entries are detached from its children and the instruction widths zeroed, so the next
        /// system build can add them again; then staff lines, systems and pages are emptied. The
        /// graphical measures themselves stay in MeasureList.
        /// </summary>
        protected void clearSystemsAndMeasures() {
            for (int i = 0, musicPagesCount = graphicalMusicSheet.MusicPages.Count;
                 i < musicPagesCount;
                 i++) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, musicSystemsCount = musicPage.MusicSystems.Count;
                     j < musicSystemsCount;
                     j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0, staffLines = musicSystem.StaffLines.Count;
                         k < staffLines;
                         k++) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        foreach (GraphicalMeasure graphicalMeasure in staffLine.Measures) {
                            if (graphicalMeasure.firstInstructionStaffEntry != null) {
                                graphicalMeasure.PositionAndShape.ChildElements
                                    .Remove(graphicalMeasure.firstInstructionStaffEntry.PositionAndShape);
                                graphicalMeasure.firstInstructionStaffEntry = null;
                                graphicalMeasure.beginInstructionsWidth = 0;
                            }

                            if (graphicalMeasure.lastInstructionStaffEntry != null) {
                                graphicalMeasure.PositionAndShape.ChildElements
                                    .Remove(graphicalMeasure.lastInstructionStaffEntry.PositionAndShape);
                                graphicalMeasure.lastInstructionStaffEntry = null;
                                graphicalMeasure.endInstructionsWidth = 0;
                            }
                        }

                        staffLine.Measures.Clear();
                        staffLine.PositionAndShape.ChildElements.Clear();
                    }

                    musicSystem.StaffLines.Clear();
                    musicSystem.PositionAndShape.ChildElements.Clear();
                }

                musicPage.MusicSystems.Clear();
                musicPage.PositionAndShape.ChildElements.Clear();
            }

            graphicalMusicSheet.MusicPages.Clear();
        }

        // =======
        // generate MusicPages and MusicSystems from the created Graphical Objects
        // and calculate the final position of the Graphical objects on the respective Music Sheet
        // =======

        /// <param name="linkedNotes">linked Notes of the sourceStaffEntry(are needed) to create the linked GraphicalStaffEntries</param>
        /// <param name="sourceStaffEntry">the sourceStaffEntry (will be created if there are voices)</param>
        protected GraphicalVoiceEntry handleVoiceEntry(
            VoiceEntry voiceEntry,
            GraphicalStaffEntry graphicalStaffEntry,
            AccidentalCalculator accidentalCalculator,
            List<LyricWord> openLyricWords,
            ClefInstruction activeClef,
            List<Tuplet> openTuplets,
            List<Beam> openBeams,
            ContinuousExpressions.OctaveEnum octaveShiftValue,
            List<Note> linkedNotes = null,
            SourceStaffEntry sourceStaffEntry = null) {
            // An existing graphical voice entry for the same voice entry is reused, so repeated
            // calls for one voice entry add notes to the same object.
            GraphicalVoiceEntry graphicalVoiceEntry =
                graphicalStaffEntry.findOrCreateGraphicalVoiceEntryFromVoiceEntry(voiceEntry);
            foreach (Note note in voiceEntry.Notes) {
                // For a linked source entry, only notes listed in linkedNotes get graphical notes;
                // without a link, or when linkedNotes is null, every note is created.
                if (sourceStaffEntry != null && sourceStaffEntry.Link != null && linkedNotes != null && !linkedNotes.Contains(note)) {
                    continue; // we are only creating the linked notes of the source entry
                }

                // Grace and normal notes come from different factory methods but take the same
                // clef and octave shift.
                bool isGrace = voiceEntry.IsGrace;
                GraphicalNote graphicalNote;
                if (isGrace) {
                    graphicalNote = symbolFactory.createGraceNote(note, graphicalVoiceEntry, activeClef, octaveShiftValue);
                }
                else {
                    graphicalNote = symbolFactory.createNote(note, graphicalVoiceEntry, activeClef, octaveShiftValue);
                }

                // A note without pitch skips the accidental check, and with it the transposition
                // and HalfTone update done in checkNoteForAccidental.
                if (note.Pitch != null) {
                    checkNoteForAccidental(graphicalNote, accidentalCalculator, activeClef, octaveShiftValue, isGrace);
                }

                // In a lead sheet each note's y is forced to 0 right after creation; otherwise the
                // position is kept.
                resetYPositionForLeadSheet(graphicalNote.PositionAndShape);

                // The open beam and tuplet lists are shared by all staves of the current source
                // measure, so these handlers can continue a beam or tuplet started in an earlier
                // entry.
                if (!LeadSheet) {
                    Beam beam = note.NoteBeam;
                    if (beam != null) {
                        handleBeam(graphicalNote, beam, openBeams);
                    }

                    Tuplet tuplet = note.NoteTuplet;
                    if (tuplet != null) {
                        handleTuplet(graphicalNote, tuplet, openTuplets);
                    }
                }
            }

            // These handlers run once per voice entry, after all of its notes exist.
            if (voiceEntry.Articulations.Count > 0) {
                handleVoiceEntryArticulations(voiceEntry.Articulations, voiceEntry, graphicalStaffEntry);
            }

            if (voiceEntry.TechnicalInstructions.Count > 0) {
                checkVoiceEntriesForTechnicalInstructions(voiceEntry, graphicalStaffEntry);
            }

            if (voiceEntry.LyricsEntries.Count > 0) {
                handleVoiceEntryLyrics(voiceEntry.LyricsEntries, voiceEntry, graphicalStaffEntry, openLyricWords);
            }

            if (voiceEntry.OrnamentContainer != null) {
                handleVoiceEntryOrnaments(voiceEntry.OrnamentContainer, voiceEntry, graphicalStaffEntry);
            }

            //sorting the notes by height (descending)
            graphicalVoiceEntry.Notes.Sort((a, b) => {
                return b.PositionAndShape.RelativePosition.Y.CompareTo(a.PositionAndShape.RelativePosition.Y);
            });

            graphicalVoiceEntry.PositionAndShape.calculateBoundingBox();
            return graphicalVoiceEntry;
        }

        /// <summary>
        /// Each grace voice entry gets its own grace staff entry created against the main staff
        /// entry and its measure, appended to the passed list, which the caller takes from the main
        /// entry's before or after list. No linked notes are passed, so every grace note is
        /// created.
        /// </summary>
        protected void handleVoiceEntryGraceNotes(List<VoiceEntry> graceEntries,
            ref List<GraphicalStaffEntry> graphicalGraceEntries, GraphicalStaffEntry graphicalStaffEntry,
            AccidentalCalculator accidentalCalculator, ClefInstruction activeClef,
            ContinuousExpressions.OctaveEnum octaveShiftValue, List<LyricWord> lyricWords, List<Tuplet> tuplets,
            List<Beam> beams) {

            foreach (VoiceEntry graceVoiceEntry in graceEntries) {
                GraphicalStaffEntry graceGse = symbolFactory.createGraceStaffEntry(graphicalStaffEntry, graphicalStaffEntry.ParentMeasure);
                graphicalGraceEntries.Add(graceGse);
                handleVoiceEntry(graceVoiceEntry, graceGse, accidentalCalculator, lyricWords, activeClef,
                    tuplets, beams, octaveShiftValue);
            }
        }

        /// <summary>
        /// Layout the voice entry within the graphicalStaffEntry
        /// </summary>
        /// <param name="measureHasMultipleVoices">Are there multiple voices in the measure.</param>
        protected abstract void layoutVoiceEntry(VoiceEntry voiceEntry,
            GraphicalVoiceEntry gve,
            GraphicalStaffEntry graphicalStaffEntry,
            bool hasPitchedNote,
            bool measureHasMultipleVoices);

        /// <summary>
        /// Keeps x and zeroes y only when the sheet is a lead sheet; otherwise the box is left
        /// untouched.
        /// </summary>
        protected void resetYPositionForLeadSheet(BoundingBox psi) {
            if (LeadSheet) {
                psi.RelativePosition = new PointF_2D(psi.RelativePosition.X, 0);
            }
        }

        /// <summary>
        /// The staff entry is reset to (0, 0) in every mode; the voice entries are laid out only
        /// when the sheet is not a lead sheet.
        /// </summary>
        protected void layoutVoiceEntries(GraphicalStaffEntry graphicalStaffEntry, bool measureHasMultipleVoices) {
            //position voiceentries relative to parent element
            graphicalStaffEntry.PositionAndShape.RelativePosition = new PointF_2D(0, 0);

            if (!LeadSheet) {
                List<GraphicalVoiceEntry> graphicalVoiceEntries = graphicalStaffEntry.GraphicalVoiceEntries;
                for (int i = 0, graphicalVoiceEntriesCount = graphicalVoiceEntries.Count;
                     i < graphicalVoiceEntriesCount;
                     i++) {
                    GraphicalVoiceEntry graphicalVoiceEntry = graphicalVoiceEntries[i];

                    // Voice entries with no notes are skipped because the source voice entry and
                    // the pitched flag are read from the first note.
                    if (graphicalVoiceEntry.Notes.Count == 0) {
                        continue;
                    }

                    VoiceEntry voiceEntry = graphicalVoiceEntry.Notes[0].SourceNote.ParentVoiceEntry;
                    // The first note alone decides hasPitchedNote; a voice entry whose first note
                    // has no pitch counts as unpitched.
                    bool hasPitchedNote = graphicalVoiceEntry.Notes[0].SourceNote.Pitch != null;
                    layoutVoiceEntry(voiceEntry, graphicalVoiceEntry, graphicalStaffEntry, hasPitchedNote,
                        measureHasMultipleVoices);
                }
            }
        }

        /// <summary>
        /// Called by handleStaffEntries after layoutVoiceEntries for the same entry, and only for
        /// entries whose first voice entry has notes.
        /// </summary>
        protected abstract void layoutStaffEntry(GraphicalStaffEntry graphicalStaffEntry,
            bool measureHasMultipleVoices);

        /// <summary>
        /// Called by handleTie for each consecutive pair of notes in a tie; the result is stored on
        /// the start staff entry.
        /// </summary>
        protected abstract GraphicalTie createGraphicalTie(Tie tie, GraphicalStaffEntry startGse,
            GraphicalStaffEntry endGse,
            GraphicalNote startNote, GraphicalNote endNote);

        /// <summary>
        /// Called once per staff line after all symbol placement in calculateMusicSystems.
        /// </summary>
        protected abstract void updateStaffLineBorders(
            StaffLine staffLine);

        protected abstract void calculateMeasureNumberPlacement(MusicSystem musicSystem);

        /// <summary>
        /// tieIsAtSystemBreak is true for both halves of a tie split across two staff lines.
        /// </summary>
        protected abstract void layoutGraphicalTie(GraphicalTie tie, bool tieIsAtSystemBreak);

        /// <summary>
        /// Returns the staff entries of the line that carry lyrics; calculateLyricsPosition keeps
        /// them per staff line for the dash and extend pass.
        /// </summary>
        protected abstract List<GraphicalStaffEntry> calculateLyricsPositionsInStaffLine(
            StaffLine staffLine, List<int> lyricVersesNumber);

        /// <summary>
        /// Called only for multi-expressions that start an octave shift, on visible instruments.
        /// </summary>
        protected abstract void calculateSingleOctaveShift(SourceMeasure sourceMeasure,
            MultiExpression multiExpression,
            int measureIndex, int staffIndex);

        protected abstract void calculateWordRepetitionInstruction(
            RepetitionInstruction repetitionInstruction,
            int measureIndex);

        protected abstract void calculateMoodAndUnknownExpression(MultiExpression multiExpression, int measureIndex,
            int staffIndex);

        /**
         * Calculates the length the maximal instrument name label (e. g. "Horn 2") and returns the max length.
         *
         * @return length of max instrument name w/o the dot, width of the text
         */
        protected float maxInstrNameLabelLength() {
            float length = 0;

            var instruments = graphicalMusicSheet.ParentMusicSheet.Instruments
                .Where(i => i.Voices.Count > 0 && i.Voices[0].Visible)
                .ToArray();
            for (int i = 0, instrumentsCount = instruments.Length;
                 i < instrumentsCount;
                 i++) {
                Instrument instrument = instruments[i];
                GraphicalSheetLabel labelPsi =
                    new GraphicalSheetLabel(instrument.NameLabel, rules.InstrumentLabelTextHeight,
                        TextAlignment.LeftTop, null);
                labelPsi.setLabelPositionAndShapeBorders();
                length = Math.Max(length, labelPsi.PositionAndShape.MarginSize.Width);
            }

            return length;
        }

        /**
         * Calculates all SheetLabelBoundingBoxes of Title, Subtitle, Composer and Lyricist.
         */
        protected void calculateSheetLabelBoundingBoxes() {
            MusicSheet musicSheet = graphicalMusicSheet.ParentMusicSheet;
            if (musicSheet.Title != null) {
                GraphicalSheetLabel box =
                    new GraphicalSheetLabel(musicSheet.Title, rules.SheetTitleHeight, TextAlignment.CenterTop,
                        null);
                graphicalMusicSheet.Title = box;
                box.setLabelPositionAndShapeBorders();
            }

            if (musicSheet.Subtitle != null) {
                GraphicalSheetLabel box = new GraphicalSheetLabel(musicSheet.Subtitle,
                    rules.SheetSubtitleHeight, TextAlignment.CenterBottom, null);
                graphicalMusicSheet.Subtitle = box;
                box.setLabelPositionAndShapeBorders();
            }

            if (musicSheet.Composer != null) {
                GraphicalSheetLabel box =
                    new GraphicalSheetLabel(musicSheet.Composer, rules.SheetComposerHeight,
                        TextAlignment.RightBottom, null);
                graphicalMusicSheet.Composer = box;
                box.setLabelPositionAndShapeBorders();
            }

            if (musicSheet.Lyricist != null) {
                GraphicalSheetLabel box =
                    new GraphicalSheetLabel(musicSheet.Lyricist, rules.SheetAuthorHeight,
                        TextAlignment.LeftTop, null);
                graphicalMusicSheet.Lyricist = box;
                box.setLabelPositionAndShapeBorders();
            }
        }

        /// <summary>
        /// With exactly two voice entries, two rests get the two-rest placement and one rest gets
        /// collision placement against the other voice's notes. With any other count, a first-voice
        /// rest is moved only when it lies between two single-voice entries whose first notes share
        /// one beam. Exceptions are caught and logged per entry by optimizeRestPlacement.
        /// </summary>
        protected void optimizeRestNotePlacement(GraphicalStaffEntry graphicalStaffEntry,
            GraphicalMeasure measure) {
            if (graphicalStaffEntry.GraphicalVoiceEntries.Count == 0) {
                return;
            }

            List<GraphicalNote> notes = graphicalStaffEntry.GraphicalVoiceEntries[0].Notes;
            if (notes.Count == 0) {
                return;
            }

            GraphicalNote graphicalNote = notes[0];
            bool graphicalNote1Rest = graphicalNote.SourceNote.Pitch == null;

            if (graphicalStaffEntry.GraphicalVoiceEntries.Count == 2) {
                bool graphicalNote2Rest = false;
                // An empty second voice counts as not a rest, so a first-voice rest then goes to
                // the collision placement.
                List<GraphicalNote> graphicalNote2 = graphicalStaffEntry.GraphicalVoiceEntries[1].Notes;
                if (graphicalNote2.Count > 0) {
                    GraphicalNote gve2 = graphicalNote2[0];
                    graphicalNote2Rest = gve2.SourceNote.Pitch == null;
                }

                if (graphicalNote1Rest && graphicalNote2Rest) {
                    calculateTwoRestNotesPlacementWithCollisionDetection(
                        graphicalStaffEntry);
                }
                else if (graphicalNote1Rest || graphicalNote2Rest) {
                    calculateRestNotePlacementWithCollisionDetectionFromGraphicalNote(
                        graphicalStaffEntry);
                }
            }
            else {
                // First and last entries of the measure are excluded so the index − 1 and index +
                // 1 lookups below stay in range.
                if (graphicalNote1Rest &&
                    !ReferenceEquals(graphicalStaffEntry, measure.staffEntries[0]) &&
                    !ReferenceEquals(graphicalStaffEntry, measure.staffEntries[measure.staffEntries.Count - 1])) {
                    int index = measure.staffEntries.IndexOf(graphicalStaffEntry);
                    GraphicalStaffEntry previousStaffEntry = measure.staffEntries[index - 1];
                    GraphicalStaffEntry nextStaffEntry = measure.staffEntries[index + 1];
                    if (previousStaffEntry.GraphicalVoiceEntries.Count == 1 &&
                        previousStaffEntry.GraphicalVoiceEntries[0].Notes.Count > 0) {
                        GraphicalNote previousStaffEntryNote = previousStaffEntry.GraphicalVoiceEntries[0].Notes[0];
                        if (previousStaffEntryNote.SourceNote.NoteBeam != null && nextStaffEntry.GraphicalVoiceEntries.Count == 1) {
                            GraphicalNote nextStaffEntryNote = nextStaffEntry.GraphicalVoiceEntries[0].Notes[0];
                            // Beams are compared by reference, so both neighbours must point to
                            // the very same Beam object.
                            if (nextStaffEntryNote.SourceNote.NoteBeam != null &&
                                previousStaffEntryNote.SourceNote.NoteBeam == nextStaffEntryNote.SourceNote.NoteBeam) {
                                calculateRestNotePlacementWithinGraphicalBeam(graphicalStaffEntry, graphicalNote,
                                    previousStaffEntryNote, nextStaffEntry, nextStaffEntryNote);
                                // The staff entry's box is recomputed because the rest may have
                                // moved.
                                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
                            }
                        }
                    }
                }
            }
        }

        /**
         * Gets the (x) RelativePosition in the current StaffLine.
         * @param staffLine the current staffline
         * @param firstVisibleMeasureRelativeX used for StaffLineDynamicExpressions and space adjustment
         */
        protected PointF_2D getRelativePositionInStaffLineFromTimestamp(Fraction timestamp,
                                                            int verticalIndex, StaffLine staffLine,
                                                            bool multiStaffInstrument, float firstVisibleMeasureRelativeX = 0, bool isEndPosition = false, GraphicalMeasure endMeasure = null) {
            float reX = 0;
            GraphicalStaffEntry gse1;
            GraphicalStaffEntry gse2;
            int vcSize;
            vcSize = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers.Count;
            float verticalContainerIndex = graphicalMusicSheet.getInterpolatedIndexInVerticalContainers(timestamp);
            // Both indices are clamped to the last container, so a timestamp past the end lands on
            // that container with no interpolation.
            var minIndex = (int)Math.Min(Math.Floor(verticalContainerIndex), vcSize - 1);
            var maxIndex = (int)Math.Min(Math.Ceiling(verticalContainerIndex), vcSize - 1);
            // A negative lower index, as with an empty container list where vcSize − 1 is −1, or a
            // negative verticalIndex returns the origin.
            if (minIndex < 0 || verticalIndex < 0) {
                return new PointF_2D(0f, 0f);
            }

            gse1 = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[minIndex].getFirstNonNullStaffEntry();
            if (gse1 == null) {
                return new PointF_2D(0f, 0f);
            }

            float firstVisibleMeasureRelativePosition = gse1.ParentMeasure.PositionAndShape.RelativePosition.X;
            // Only a positive firstVisibleMeasureRelativeX replaces gse1's measure x; a zero keeps
            // the measure's own position.
            if (minIndex > 0 || firstVisibleMeasureRelativeX > 0) {
                if (firstVisibleMeasureRelativeX > 0) {
                    firstVisibleMeasureRelativePosition = firstVisibleMeasureRelativeX;
                }
            }

            reX = firstVisibleMeasureRelativePosition + gse1.PositionAndShape.RelativePosition.X;
            // For an end position: when gse1 is in a measure other than endMeasure, x becomes one
            // unit before endMeasure's right edge; otherwise gse1's left border is added.
            if (isEndPosition) {
                if (gse1.ParentMeasure != endMeasure) {
                    // If first StaffEntry is from different measure take MeasureWidth as start Position
                    reX = endMeasure.PositionAndShape.RelativePosition.X + endMeasure.PositionAndShape.Size.Width - 1;
                }
                else {
                    reX += gse1.PositionAndShape.BorderLeft;
                }
            }

            // An exact container match returns the start x without interpolating.
            if (maxIndex == minIndex) {
                return new PointF_2D(reX, 0.0f);
            }

            gse2 = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[maxIndex].getFirstNonNullStaffEntry();
            if (gse2 == null) {
                return new PointF_2D(reX, 0.0f);
            }

            float reX2 = gse2.ParentMeasure.PositionAndShape.RelativePosition.X + gse2.PositionAndShape.RelativePosition.X;
            if (isEndPosition) {
                reX2 += gse2.PositionAndShape.BorderLeft;
            }

            // With the override set, the end x also uses the override as its base and ignores
            // gse2's own measure position.
            if (firstVisibleMeasureRelativeX > 0) {
                reX2 = gse2.PositionAndShape.RelativePosition.X + firstVisibleMeasureRelativePosition;
            }

            Fraction ts1 = gse1.getAbsoluteTimestamp();
            Fraction ts2 = gse2.getAbsoluteTimestamp();

            Fraction ts = Fraction.minus(timestamp, ts1);
            float rval = ts.RealValue / Fraction.minus(ts2, ts1).RealValue;

            //is there a linebreak between both staffentries?
            if (gse1.ParentMeasure.ParentStaffLine != gse2.ParentMeasure.ParentStaffLine) {
                if (gse1.ParentMeasure.ParentStaffLine == staffLine) {
                    reX2 = staffLine.PositionAndShape.Size.Width;
                }
                else {
                    reX = staffLine.PositionAndShape.RelativePosition.X;
                }
            }
            return new PointF_2D(reX + ((reX2 - reX) * rval), 0.0f);
        }

        //returns the absolute x position of a staffentry by the given timestamp
        protected float getRelativeXPositionFromTimestamp(Fraction timestamp) {
            int numOfVC = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers.Count;
            float verticalContainerIndex = graphicalMusicSheet.getInterpolatedIndexInVerticalContainers(timestamp);
            int index = (int)Math.Max(0, Math.Min(Math.Round(verticalContainerIndex), (numOfVC - 1)));

            //the first not null staff entry from the vertical container determines our x value
            GraphicalStaffEntry firstNotNullStaffEntry =
                graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index].getFirstNonNullStaffEntry();
            float reX = firstNotNullStaffEntry.PositionAndShape.RelativePosition.X +
                        firstNotNullStaffEntry.ParentMeasure.PositionAndShape.RelativePosition.X;
            return reX;
        }

        /**
         * Sets the minimum StaffEntries Width of a give Measure to a given value. Needed to give a MusicSystem
         * the width of its longest Measure.
         * @param measures Measures to give the minimum Width
         * @param minimumStaffEntriesWidth minimum Width value
         */
        private static void setMeasuresMinStaffEntriesWidth(List<GraphicalMeasure> measures,
            float minimumStaffEntriesWidth) {
            for (int i = 0, mSize = measures.Count; i < mSize; i++) {
                GraphicalMeasure measure = measures[i];
                measure.minimumStaffEntriesWidth = minimumStaffEntriesWidth;
            }
        }

        /**
         * Create an AccidentalCalculator for each Staff in the sourceMeasure.
         * It is used to check the Voiceentries which notehead-symbol is needed and how the octave symbol should look like.
         */
        private List<AccidentalCalculator> createAccidentalCalculators() {
            List<AccidentalCalculator> accidentalCalculators = new List<AccidentalCalculator>();
            SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.getFirstSourceMeasure();
            if (sourceMeasure != null) {
                for (int i = 0; i < sourceMeasure.CompleteNumberOfStaves; i++) {
                    AccidentalCalculator calculator = new AccidentalCalculator(symbolFactory);
                    SourceStaffEntry sourceStaffEntry = sourceMeasure.FirstInstructionsStaffEntries[i];
                    if (sourceStaffEntry != null) {
                        for (int j = 0, i1 = sourceStaffEntry.Instructions.Count; j < i1; ++j) {
                            AbstractNotationInstruction abstractNotationInstruction =
                                sourceStaffEntry.Instructions[j];
                            if (abstractNotationInstruction is KeyInstruction instruction) {
                                calculator.ActiveKeyInstruction = instruction;
                            }
                        }
                    }

                    accidentalCalculators.Add(calculator);
                }
            }

            return accidentalCalculators;
        }

        /// <summary>
        /// The measure count of the first row is used for every row, and the inner index j is the
        /// staff index, so StaffEntries[j] of a container is that staff's slot. Entries from all
        /// staves with the same absolute timestamp share one container; a null container is
        /// ignored.
        /// </summary>
        private void calculateVerticalContainersList() {
            int numOfMeasuresPerStaff =
                graphicalMusicSheet.MeasureList[0].Count;

            for (int i = 0; i < graphicalMusicSheet.MeasureList.Count; i++) {
                for (int j = 0; j < numOfMeasuresPerStaff; j++) {
                    GraphicalMeasure measure =
                        graphicalMusicSheet.MeasureList[i][j];
                    for (int k = 0, i1 = measure.staffEntries.Count; k < i1; ++k) {
                        GraphicalStaffEntry entry = measure.staffEntries[k];

                        VerticalGraphicalStaffEntryContainer verticalContainer =
                            graphicalMusicSheet.getOrCreateVerticalContainer(entry.getAbsoluteTimestamp());

                        if (verticalContainer != null) {
                            verticalContainer.StaffEntries[j] = entry;
                            entry.ParentVerticalContainer = verticalContainer;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indices are assigned after every container exists so each one matches the container's
        /// position in the list.
        /// </summary>
        private void setIndecesToVerticalGraphicalContainers() {
            for (int i = 0; i < graphicalMusicSheet.VerticalGraphicalStaffEntryContainers.Count; i++) {
                graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[i].Index = i;
            }
        }

        /**
         * This method is where the graphical measures are generated for n staves for each source measure.
         */
        private List<GraphicalMeasure> createGraphicalMeasuresForSourceMeasure(SourceMeasure sourceMeasure,
            List<AccidentalCalculator> accidentalCalculators, List<LyricWord> openLyricWords,
            List<OctaveShiftParams> openOctaveShifts, List<ClefInstruction> activeClefs) {
            initGraphicalMeasuresCreation();
            List<GraphicalMeasure> measureList = new List<GraphicalMeasure>();
            List<Beam> openBeams = new List<Beam>();
            List<Tuplet> openTuplets = new List<Tuplet>();
            List<StaffEntryLink> staffEntryLinks = new List<StaffEntryLink>();

            // Create graphical measures per staff
            for (int staffIndex = 0; staffIndex < sourceMeasure.CompleteNumberOfStaves; staffIndex++) {
                GraphicalMeasure measure = createGraphicalMeasure(sourceMeasure, openTuplets, openBeams,
                    accidentalCalculators[staffIndex],
                    activeClefs, openOctaveShifts, openLyricWords, staffIndex, staffEntryLinks);
                measureList.Add(measure);
            }

            graphicalMusicSheet.SourceToGraphicalMeasureLinks[sourceMeasure] = measureList;
            return measureList;
        }

        /**
         * Create the graphical measure objects, graphical notes, chord symbols, etc are generated in the method
         */
        private GraphicalMeasure createGraphicalMeasure(SourceMeasure sourceMeasure, List<Tuplet> openTuplets,
            List<Beam> openBeams,
            AccidentalCalculator accidentalCalculator, List<ClefInstruction> activeClefs,
            List<OctaveShiftParams> openOctaveShifts, List<LyricWord> openLyricWords, int staffIndex,
            List<StaffEntryLink> staffEntryLinks) {

            // Builds one staff's measure: start key and octave shifts first, then each staff entry
            // in time order, then end-of-measure clefs and octave shift ends, and finally a stub
            // entry if the measure stayed empty.
            Staff staff = graphicalMusicSheet.ParentMusicSheet.getStaffFromIndex(staffIndex);
            GraphicalMeasure graphicalMeasure = symbolFactory.createGraphicalMeasure(sourceMeasure, staff);
            graphicalMeasure.hasError = sourceMeasure.getErrorInMeasure(staffIndex);
            if (sourceMeasure.FirstInstructionsStaffEntries[staffIndex] != null) {
                for (int j = 0, i1 = sourceMeasure.FirstInstructionsStaffEntries[staffIndex].Instructions.Count;
                     j < i1;
                     ++j) {
                    AbstractNotationInstruction abstractNotationInstruction =
                        sourceMeasure.FirstInstructionsStaffEntries[staffIndex].Instructions[j];
                    if (abstractNotationInstruction is KeyInstruction instruction) {
                        // A new KeyInstruction is made from the source key and transposed; the
                        // source measure's own instruction is not handed to the transpose
                        // calculator.
                        KeyInstruction keyInstruction = new KeyInstruction(instruction);

                        // Transposition happens only when the sheet or the instrument has a
                        // nonzero transpose, the instrument is not percussion and a calculator is
                        // set. Example: sheet Transpose 3 and UserTranspose 1 transpose the key by
                        // 2.
                        if ((graphicalMusicSheet.ParentMusicSheet.Transpose != 0 ||
                             staff.ParentInstrument.UserTranspose != 0) &&
                            (int)graphicalMeasure.parentStaff.ParentInstrument.MidiInstrumentId != (int)MidiInstrument.Percussion && TransposeCalculator != null) {
                            TransposeCalculator.transposeKey(ref keyInstruction, (graphicalMusicSheet.ParentMusicSheet
                                                                                          .Transpose -
                                                                                     staff.ParentInstrument
                                                                                         .UserTranspose));
                        }

                        accidentalCalculator.ActiveKeyInstruction = keyInstruction;
                    }
                }
            }

            // Every octave shift starting in this staff's expressions opens a shift for the staff,
            // and a later start in the same measure replaces an earlier one. Without an end
            // expression the end timestamp stays null and the shift stays open.
            for (int j = 0, i1 = sourceMeasure.StaffLinkedExpressions[staffIndex].Count;
                 j < i1;
                 j++) {
                MultiExpression multiExpression = sourceMeasure.StaffLinkedExpressions[staffIndex][j];
                if (multiExpression.OctaveShiftStart != null) {
                    OctaveShift shift = multiExpression.OctaveShiftStart;
                    Fraction absoluteEndTimestamp = null;
                    if (shift.ParentEndMultiExpression != null) {
                        absoluteEndTimestamp = shift.ParentEndMultiExpression.AbsoluteTimestamp;
                    }

                    openOctaveShifts[staffIndex] =
                        new OctaveShiftParams(shift, multiExpression.AbsoluteTimestamp, absoluteEndTimestamp);
                }
            }

            for (int entryIndex = 0;
                 entryIndex < sourceMeasure.VerticalSourceStaffEntryContainers.Count;
                 entryIndex++) {
                GraphicalStaffEntry graphicalStaffEntry;
                SourceStaffEntry sourceStaffEntry =
                    sourceMeasure.VerticalSourceStaffEntryContainers[entryIndex][staffIndex];
                if (sourceStaffEntry != null) {
                    // Clef changes are applied before the staff entry's notes are created, so
                    // those notes already use the new clef.
                    for (int j = 0, i1 = sourceStaffEntry.Instructions.Count; j < i1; ++j) {
                        AbstractNotationInstruction abstractNotationInstruction =
                            sourceStaffEntry.Instructions[j];
                        if (abstractNotationInstruction is ClefInstruction clef) {
                            activeClefs[staffIndex] = clef;
                        }
                    }

                    graphicalStaffEntry =
                        symbolFactory.createStaffEntry(sourceStaffEntry, graphicalMeasure);

                    // When the measure already holds more entries than this index, the new entry
                    // is inserted by timestamp; otherwise it is appended.
                    if (graphicalMeasure.staffEntries.Count > entryIndex) {
                        graphicalMeasure.addGraphicalStaffEntryAtTimestamp(graphicalStaffEntry);
                    }
                    else {
                        graphicalMeasure.addGraphicalStaffEntry(graphicalStaffEntry);
                    }

                    // Always allocated, so handleVoiceEntry receives a non-null list; it is filled
                    // only when the source entry has a link.
                    List<Note> linkedNotes = new List<Note>();
                    if (sourceStaffEntry.Link != null) {
                        sourceStaffEntry.findLinkedNotes(ref linkedNotes);
                        handleStaffEntryLink(graphicalStaffEntry, staffEntryLinks);
                    }

                    ContinuousExpressions.OctaveEnum octaveShiftValue =
                        ContinuousExpressions.OctaveEnum.NONE;
                    // Both bounds are inclusive: with a shift from 2 to 4, entries at 2, 3 and 4
                    // are shifted; with no end timestamp every later entry is shifted.
                    if (openOctaveShifts[staffIndex] != null) {
                        OctaveShiftParams osp = openOctaveShifts[staffIndex];
                        if (sourceStaffEntry.AbsoluteTimestamp >= osp.GetAbsoluteStartTimestamp &&
                            (osp.GetAbsoluteEndTimestamp == null ||
                             sourceStaffEntry.AbsoluteTimestamp <= osp.GetAbsoluteEndTimestamp)) {
                            octaveShiftValue = osp.GetOpenOctaveShift.Type;
                        }
                    }

                    // Grace entries before, the main entry, then grace entries after, all through
                    // the same accidental calculator, so accidentals carry over in playing order.
                    for (int k = 0, i2 = sourceStaffEntry.VoiceEntries.Count; k < i2; ++k) {
                        VoiceEntry voiceEntry = sourceStaffEntry.VoiceEntries[k];

                        if (voiceEntry.GraceVoiceEntriesBefore != null) {
                            List<GraphicalStaffEntry> gseGraceList = graphicalStaffEntry.GraceStaffEntriesBefore;
                            handleVoiceEntryGraceNotes(voiceEntry.GraceVoiceEntriesBefore, ref gseGraceList,
                                graphicalStaffEntry, accidentalCalculator, activeClefs[staffIndex],
                                octaveShiftValue, openLyricWords, openTuplets, openBeams);
                        }

                        // Grace voice entries placed directly in the staff entry are not drawn as
                        // main notes here.
                        if (voiceEntry.IsGrace == false) {
                            handleVoiceEntry(voiceEntry, graphicalStaffEntry, accidentalCalculator, openLyricWords,
                                activeClefs[staffIndex], openTuplets, openBeams, octaveShiftValue, linkedNotes,
                                sourceStaffEntry);
                        }

                        if (voiceEntry.GraceVoiceEntriesAfter != null) {
                            List<GraphicalStaffEntry> graceStaffEntriesAfter =
                                graphicalStaffEntry.GraceStaffEntriesAfter;
                            handleVoiceEntryGraceNotes(voiceEntry.GraceVoiceEntriesAfter, ref graceStaffEntriesAfter,
                                graphicalStaffEntry, accidentalCalculator, activeClefs[staffIndex],
                                octaveShiftValue, openLyricWords, openTuplets, openBeams);
                        }
                    }

                    // The first instruction is cast to ClefInstruction and drawn as an in-staff
                    // clef.
                    if (sourceStaffEntry.Instructions.Count > 0) {
                        ClefInstruction clefInstruction =
                            (ClefInstruction)sourceStaffEntry.Instructions[0];
                        symbolFactory.createInStaffClef(graphicalStaffEntry, clefInstruction);
                    }

                    // A chord container marks the instrument as having chord symbols and creates
                    // the symbol with the sheet's transpose.
                    if (sourceStaffEntry.ChordContainer != null) {
                        sourceStaffEntry.ParentStaff.ParentInstrument.HasChordSymbols = true;
                        symbolFactory.createChordSymbol(sourceStaffEntry, graphicalStaffEntry, graphicalMusicSheet.ParentMusicSheet.Transpose);
                    }
                }
            }

            // Runs once after every entry of this staff's measure has passed through the
            // calculator.
            accidentalCalculator.doCalculationsAtEndOfMeasure();

            // Clefs at the end of the measure only update the active clef for the following
            // measure; no symbol is created for them here.
            if (sourceMeasure.LastInstructionsStaffEntries[staffIndex] != null) {
                SourceStaffEntry lastInstructionStaffEntry =
                    sourceMeasure.LastInstructionsStaffEntries[staffIndex];
                for (int j = 0, i1 = lastInstructionStaffEntry.Instructions.Count; j < i1; ++j) {
                    AbstractNotationInstruction abstractNotationInstruction =
                        lastInstructionStaffEntry.Instructions[j];
                    if (abstractNotationInstruction is ClefInstruction clefInstruction) {
                        activeClefs[staffIndex] = clefInstruction;
                    }
                }
            }

            // A shift is closed only when this measure holds the end of the same OctaveShift
            // object that is open; it runs after the entries so notes up to the end timestamp stay
            // shifted.
            for (int j = 0, i1 = sourceMeasure.StaffLinkedExpressions[staffIndex].Count;
                 j < i1;
                 j++) {
                MultiExpression multiExpression = sourceMeasure.StaffLinkedExpressions[staffIndex][j];
                if (multiExpression.OctaveShiftEnd != null && openOctaveShifts[staffIndex] != null &&
                    ReferenceEquals(multiExpression.OctaveShiftEnd, openOctaveShifts[staffIndex].GetOpenOctaveShift)) {
                    openOctaveShifts[staffIndex] = null;
                }
            }

            // The stub is a single voice entry at timestamp 0 holding one note that lasts the
            // whole measure, drawn with a G clef and no octave shift. It bypasses
            // handleVoiceEntry, so no accidental, beam or lyric handling happens for it.
            if (graphicalMeasure.staffEntries.Count == 0) {
                // if the whole measure is empty, we create a measure stub that otherwise could not be properly ordered.
                SourceStaffEntry sse = new SourceStaffEntry(null, staff);
                // A staff without voices gets one, because the stub voice entry takes the staff's
                // first voice.
                if (staff.Voices.Count == 0) {
                    Voice voice = new Voice(staff.ParentInstrument);
                    staff.Voices.Add(voice);
                }

                VoiceEntry ve = new VoiceEntry(new Fraction(0, 1), staff.Voices[0], sse, false);
                Note n = new Note(ve, sse, Fraction.createFromFraction(sourceMeasure.Duration), null, false);
                ve.Notes.Add(n);

                GraphicalStaffEntry gse = symbolFactory.createStaffEntry(sse, graphicalMeasure);
                graphicalMeasure.addGraphicalStaffEntry(gse);
                gse.RelInMeasureTimestamp = ve.Timestamp;

                GraphicalVoiceEntry gve = symbolFactory.createVoiceEntry(ve, gse);
                gse.GraphicalVoiceEntries.Add(gve);

                GraphicalNote gn = symbolFactory.createNote(n, gve, new ClefInstruction(ClefEnum.G), ContinuousExpressions.OctaveEnum.NONE);
                gve.Notes.Add(gn);
                gn.ParentVoiceEntry = gve;
            }

            return graphicalMeasure;
        }

        /// <summary>
        /// Labels are positioned relative to the page. Without systems, the reference y is 10;
        /// otherwise it is the first system's y plus its top border. Example: TitleTopDistance 9
        /// and SheetTitleHeight 4 put the title at y 13, centered at half the page width.
        /// </summary>
        private void calculatePageLabels(GraphicalMusicPage page) {
            PointF_2D newCenter = new PointF_2D();

            float ystart = 10;
            if (page.MusicSystems.Count > 0) {
                MusicSystem firstSystem = page.MusicSystems.First();
                ystart = firstSystem.PositionAndShape.RelativePosition.Y + firstSystem.PositionAndShape.BorderTop;
            }

            if (graphicalMusicSheet.Title != null) {
                GraphicalSheetLabel label = graphicalMusicSheet.Title;

                label.PositionAndShape.Parent = page.PositionAndShape;
                newCenter.X = graphicalMusicSheet.ParentMusicSheet.PageWidth / 2;
                newCenter.Y = rules.TitleTopDistance + rules.SheetTitleHeight;
                label.PositionAndShape.RelativePosition = newCenter;
                page.Labels.Add(label);
            }

            if (graphicalMusicSheet.Subtitle != null) {
                GraphicalSheetLabel label = graphicalMusicSheet.Subtitle;
                label.PositionAndShape.Parent = page.PositionAndShape;
                newCenter.X = graphicalMusicSheet.ParentMusicSheet.PageWidth / 2;
                // The subtitle sits below the title by the minimum title-subtitle distance, also
                // centered.
                newCenter.Y = rules.TitleTopDistance + rules.SheetTitleHeight + rules.SheetMinimumDistanceBetweenTitleAndSubtitle;
                label.PositionAndShape.RelativePosition = newCenter;
                page.Labels.Add(label);
            }

            if (graphicalMusicSheet.Composer != null) {
                GraphicalSheetLabel label = graphicalMusicSheet.Composer;
                label.PositionAndShape.Parent = page.PositionAndShape;
                // Composer and lyricist borders are recomputed after the page becomes their parent
                // and before they are positioned.
                label.setLabelPositionAndShapeBorders();
                newCenter.X = graphicalMusicSheet.ParentMusicSheet.PageWidth - rules.PageRightMargin;
                // The composer sits at the right margin and the lyricist at the left margin, both
                // SystemComposerDistance above the first system's top.
                newCenter.Y = ystart - rules.SystemComposerDistance;
                label.PositionAndShape.RelativePosition = newCenter;
                page.Labels.Add(label);
            }

            if (graphicalMusicSheet.Lyricist != null) {
                GraphicalSheetLabel label = graphicalMusicSheet.Lyricist;
                label.PositionAndShape.Parent = page.PositionAndShape;
                label.setLabelPositionAndShapeBorders();
                newCenter.X = rules.PageLeftMargin;
                newCenter.Y = ystart - rules.SystemComposerDistance;
                label.PositionAndShape.RelativePosition = newCenter;
                page.Labels.Add(label);
            }
        }

        /// <summary>
        /// Every technical instruction of the voice entry becomes a graphical instruction attached
        /// to the staff entry.
        /// </summary>
        private void checkVoiceEntriesForTechnicalInstructions(
            VoiceEntry voiceEntry,
            GraphicalStaffEntry graphicalStaffEntry) {
            for (int i = 0, size1 = voiceEntry.TechnicalInstructions.Count;
                 i < size1;
                 i++) {
                TechnicalInstruction technicalInstruction = voiceEntry.TechnicalInstructions[i];
                symbolFactory.createGraphicalTechnicalInstruction(technicalInstruction, graphicalStaffEntry);
            }
        }

        /// <summary>
        /// Percussion notes keep their source pitch and HalfTone. Others are transposed by sheet
        /// Transpose minus UserTranspose, and that transposed pitch is what the accidental check
        /// sees. HalfTone is then set from the untransposed pitch plus sheet Transpose plus
        /// SourceGivenTranspose. Example: Transpose 2, UserTranspose 2 and SourceGivenTranspose −3
        /// mean no pitch transposition and a HalfTone one below the pitch's half tone.
        /// </summary>
        private void checkNoteForAccidental(
            GraphicalNote graphicalNote,
            AccidentalCalculator accidentalCalculator,
            ClefInstruction activeClef,
            ContinuousExpressions.OctaveEnum octaveEnum, bool grace = false) {
            Pitch notePitch = graphicalNote.SourceNote.Pitch;
            if ((int)graphicalNote.SourceNote.ParentStaffEntry.ParentStaff.ParentInstrument.MidiInstrumentId != (int)MidiInstrument.Percussion) {
                var halftones = graphicalMusicSheet.ParentMusicSheet.Transpose
                                 - graphicalNote.SourceNote.ParentStaffEntry.ParentStaff.ParentInstrument.UserTranspose;
                if (halftones != 0) {
                    notePitch = graphicalNote.transpose(accidentalCalculator.ActiveKeyInstruction, activeClef, halftones, octaveEnum);
                }

                var staffEntryGivenTranspose = graphicalMusicSheet.ParentMusicSheet.Transpose
                                               + graphicalNote.SourceNote.ParentStaffEntry.ParentStaff
                                                   .ParentInstrument.SourceGivenTranspose; //get internal transposition
                graphicalNote.SourceNote.HalfTone =
                    graphicalNote.SourceNote.Pitch.getHalfTone() + staffEntryGivenTranspose;
            }

            accidentalCalculator.checkAccidental(graphicalNote, notePitch, grace);
        }

        private void setSkyBottomLinesToStafflineBorders() {
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count; i < i1; ++i) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count; j < i2; ++j) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0, i3 = musicSystem.StaffLines.Count; k < i3; ++k) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        setSkyBottomLineToStafflineBorders(staffLine);
                    }
                }
            }
        }

        /// <summary>
        /// measureHasMultipleVoices is computed once per measure and passed to every entry. Entries
        /// without a parent measure or without notes in their first voice entry are not laid out;
        /// for the others the bounding box is computed before voice entries are placed, and voice
        /// entries are placed before the staff entry itself.
        /// </summary>
        private void handleStaffEntries() {
            for (int i = 0; i < graphicalMusicSheet.MeasureList.Count; i++) {
                List<GraphicalMeasure> measureList = graphicalMusicSheet.MeasureList[i];
                for (int j = 0, i1 = measureList.Count; j < i1; j++) {
                    GraphicalMeasure measure = measureList[j];
                    bool measureHasMultipleVoices = measure.hasMultipleVoices();
                    for (int k = 0, i2 = measure.staffEntries.Count; k < i2; ++k) {
                        GraphicalStaffEntry staffEntry = measure.staffEntries[k];

                        if (staffEntry.ParentMeasure != null && staffEntry.GraphicalVoiceEntries.Count > 0 && staffEntry.GraphicalVoiceEntries[0].Notes.Count > 0) {
                            staffEntry.PositionAndShape.calculateBoundingBox();
                            //layout voice entries within the staffentry
                            layoutVoiceEntries(staffEntry, measureHasMultipleVoices);
                            //layout the staffentries within a measure
                            layoutStaffEntry(staffEntry, measureHasMultipleVoices);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every note that is the start note of its tie triggers handleTie, so each tie is
        /// processed exactly once, starting from the graphical entry of its first note.
        /// </summary>
        private void createGraphicalTies() {
            for (int sourceMeasureIndex = 0;
                 sourceMeasureIndex < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count;
                 sourceMeasureIndex++) {
                SourceMeasure sourceMeasure =
                    graphicalMusicSheet.ParentMusicSheet.SourceMeasures[sourceMeasureIndex];
                for (int staffIndex = 0; staffIndex < sourceMeasure.CompleteNumberOfStaves; staffIndex++) {
                    for (int verticalEntryIndex = 0;
                         verticalEntryIndex < sourceMeasure.VerticalSourceStaffEntryContainers.Count;
                         verticalEntryIndex++) {
                        if (sourceMeasure.VerticalSourceStaffEntryContainers[verticalEntryIndex][staffIndex] !=
                            null) {
                            SourceStaffEntry sourceStaffEntry =
                                sourceMeasure.VerticalSourceStaffEntryContainers[verticalEntryIndex][staffIndex];
                            GraphicalStaffEntry startGraphicalStaffEntry =
                                graphicalMusicSheet.findGraphicalStaffEntryFromMeasureList(staffIndex,
                                    sourceMeasureIndex, sourceStaffEntry);
                            for (int j = 0, i2 = sourceStaffEntry.VoiceEntries.Count;
                                 j < i2;
                                 ++j) {
                                VoiceEntry voiceEntry = sourceStaffEntry.VoiceEntries[j];

                                for (int k = 0, i3 = voiceEntry.Notes.Count; k < i3; k++) {
                                    Note sourceNote = voiceEntry.Notes[k];
                                    if (sourceNote.NoteTie != null && sourceNote == sourceNote.NoteTie.StartNote) {
                                        Tie tie = sourceNote.NoteTie;
                                        handleTie(tie, startGraphicalStaffEntry, staffIndex,
                                            sourceMeasureIndex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the tie's notes in consecutive pairs and stores one graphical tie on the earlier
        /// entry of each pair, so a tie over three notes yields up to two graphical ties. The end
        /// entry of each pair becomes the start of the next; when it cannot be found, the
        /// null-conditional calls skip the following pair.
        /// </summary>
        private void handleTie(Tie tie, GraphicalStaffEntry startGraphicalStaffEntry,
            int staffIndex, int measureIndex) {
            GraphicalStaffEntry gse1 = startGraphicalStaffEntry;
            GraphicalStaffEntry gse2 = null;
            GraphicalNote gn1 = gse1.findEndTieGraphicalNoteFromNote(tie.StartNote);
            GraphicalNote gn2 = null;
            for (int h = 1; h < tie.Notes.Count; h++) {
                gn1 = gse1?.findEndTieGraphicalNoteFromNote(tie.Notes[h - 1]);

                gse2 = graphicalMusicSheet.getGraphicalFromSourceStaffEntry(tie.Notes[h].ParentStaffEntry);
                gn2 = gse2?.findEndTieGraphicalNoteFromNote(tie.Notes[h]);
                if (gn1 != null && gn2 != null) {
                    if (gse2 != null) {
                        GraphicalTie gt = createGraphicalTie(tie, gse1, gse2, gn1, gn2);
                        gse1.GraphicalTies.Add(gt);
                        if (!staffEntriesWithGraphicalTies.Contains(gse1)) {
                            staffEntriesWithGraphicalTies.Add(gse1);
                        }
                    }
                }

                gse1 = gse2;
            }
        }

        /// <summary>
        /// Visits every staff line of every system on every page.
        /// </summary>
        private void calculateSkyBottomLines() {
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count; i < i1; ++i) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count; j < i2; ++j) {
                    MusicSystem musicSytem = musicPage.MusicSystems[j];
                    for (int k = 0, i3 = musicSytem.StaffLines.Count; k < i3; ++k) {
                        StaffLine staffLine = musicSytem.StaffLines[k];
                        calculateSkyBottomLine(staffLine);
                    }
                }
            }
        }

        /// <summary>
        /// A failure in layoutBeams is logged with this method's type and name and only that staff
        /// entry is skipped, so the rest of the sheet still gets beams.
        /// </summary>
        private void calculateBeams() {
            for (int i = 0; i < graphicalMusicSheet.MusicPages.Count; i++) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i1 = musicPage.MusicSystems.Count; j < i1; j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0; k < musicSystem.StaffLines.Count; k++) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        for (int l = 0; l < staffLine.Measures.Count; l++) {
                            GraphicalMeasure measure = staffLine.Measures[l];

                            for (int i2 = 0, staffEntriesCount = measure.staffEntries.Count;
                                 i2 < staffEntriesCount;
                                 ++i2) {
                                GraphicalStaffEntry graphicalStaffEntry = measure.staffEntries[i2];
                                try {
                                    layoutBeams(graphicalStaffEntry);
                                }
                                catch (Exception exc) {
                                    MethodBase methodBase = MethodBase.GetCurrentMethod();
                                    Logger.DefaultLogger.logError(LogLevel.ERROR, methodBase.DeclaringType.Name + ": " +
                                                                                methodBase.Name,
                                        exc);
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Voice entries without articulations are skipped; a throwing entry is logged and layout
        /// continues with the next voice entry.
        /// </summary>
        private void layoutStaffEntryArticulationMarks() {
            foreach (GraphicalMusicPage musicPage in graphicalMusicSheet.MusicPages) {
                foreach (MusicSystem musicSystem in musicPage.MusicSystems) {
                    foreach (StaffLine staffLine in musicSystem.StaffLines) {
                        foreach (GraphicalMeasure measure in staffLine.Measures) {
                            foreach (GraphicalStaffEntry staffEntry in measure.staffEntries) {
                                foreach (GraphicalVoiceEntry graphicalVoiceEntry in staffEntry
                                    .GraphicalVoiceEntries) {
                                    if (graphicalVoiceEntry.ParentVoiceEntry.Articulations.Count > 0) {
                                        try {
                                            layoutArticulationMarks(
                                                graphicalVoiceEntry.ParentVoiceEntry.Articulations,
                                                graphicalVoiceEntry);
                                        }
                                        catch (Exception exc) {
                                            MethodBase methodBase = MethodBase.GetCurrentMethod();
                                            Logger.DefaultLogger.logError(LogLevel.ERROR, methodBase.DeclaringType.Name + ": " +
                                                methodBase.Name, exc);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a tied voice entry, the ornament is laid out only on the staff entry whose
        /// in-measure timestamp equals the voice entry's timestamp, so tie continuations do not
        /// repeat it. Each staff entry that gets an ornament is recorded once.
        /// </summary>
        private void calculateOrnaments() {
            foreach (GraphicalMusicPage musicPage in graphicalMusicSheet.MusicPages) {
                for (int i = 0, i1 = musicPage.MusicSystems.Count; i < i1; i++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[i];
                    for (int j = 0, i2 = musicSystem.StaffLines.Count; j < i2; ++j) {
                        StaffLine staffLine = musicSystem.StaffLines[j];
                        for (int k = 0, i3 = staffLine.Measures.Count; k < i3; ++k) {
                            GraphicalMeasure measure = staffLine.Measures[k];
                            for (int l = 0, staffEntriesCount = measure.staffEntries.Count;
                                 l < staffEntriesCount;
                                 ++l) {
                                GraphicalStaffEntry gse = measure.staffEntries[l];
                                for (int m = 0; m < gse.GraphicalVoiceEntries.Count; m++) {
                                    try {
                                        VoiceEntry voiceEntry = gse.GraphicalVoiceEntries[m].ParentVoiceEntry;
                                        if (voiceEntry.OrnamentContainer != null) {
                                            if (voiceEntry.hasTie() && gse.RelInMeasureTimestamp !=
                                                voiceEntry.Timestamp) {
                                                continue;
                                            }

                                            layoutOrnament(voiceEntry.OrnamentContainer,
                                                voiceEntry,
                                                gse);

                                            if (!staffEntriesWithOrnaments.Contains(gse)) {
                                                staffEntriesWithOrnaments.Add(gse);
                                            }
                                        }
                                    }
                                    catch (Exception exc) {
                                        //manage exceptions in order to continue with other symbols
                                        MethodBase methodBase = MethodBase.GetCurrentMethod();
                                        Logger.DefaultLogger.logError(LogLevel.ERROR, methodBase.DeclaringType.Name + ": " +
                                            methodBase.Name, exc);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs optimizeRestNotePlacement for every staff entry of every staff line; a failure is
        /// logged and skips only that entry.
        /// </summary>
        private void optimizeRestPlacement() {
            for (int i = 0; i < graphicalMusicSheet.MusicPages.Count; i++) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i1 = musicPage.MusicSystems.Count; j < i1; j++) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0, i2 = musicSystem.StaffLines.Count; k < i2; ++k) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        for (int l = 0, i3 = staffLine.Measures.Count; l < i3; ++l) {
                            GraphicalMeasure measure = staffLine.Measures[l];
                            for (int m = 0, staffEntriesCount = measure.staffEntries.Count;
                                 m < staffEntriesCount;
                                 ++m) {
                                GraphicalStaffEntry graphicalStaffEntry = measure.staffEntries[m];
                                try {
                                    optimizeRestNotePlacement(graphicalStaffEntry, measure);
                                }
                                catch (Exception exc) {
                                    var methodBase = MethodBase.GetCurrentMethod();
                                    Logger.DefaultLogger.logError(LogLevel.ERROR, methodBase.DeclaringType.Name + ": " +
                                                                                methodBase.Name,
                                        exc);
                                    continue;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The second voice's rest is set to y 2.5 and absolute positions are refreshed so
        /// collision detection sees current coordinates. The first rest is then moved clear of it
        /// starting from that y, and its y is reduced by 1.
        /// </summary>
        private void calculateTwoRestNotesPlacementWithCollisionDetection(
            GraphicalStaffEntry graphicalStaffEntry) {
            GraphicalNote graphicalNote1 = graphicalStaffEntry.GraphicalVoiceEntries[0].Notes[0];
            GraphicalNote graphicalNote2 = graphicalStaffEntry.GraphicalVoiceEntries[1].Notes[0];
            graphicalNote2.PositionAndShape.RelativePosition = new PointF_2D(0, 2.5f);
            graphicalStaffEntry.PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
            graphicalNote1.PositionAndShape.computeNonOverlappingPositionWithMargin(
                graphicalStaffEntry.PositionAndShape, ColDirEnum.RIGHT,
                new PointF_2D(0.0f, graphicalNote2.PositionAndShape.RelativePosition.Y));

            PointF_2D notePos = graphicalNote1.PositionAndShape.RelativePosition;
            notePos.Y -= 1;
            graphicalNote1.PositionAndShape.RelativePosition = notePos;
            graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
        }

        private void calculateRestNotePlacementWithCollisionDetectionFromGraphicalNote(
            GraphicalStaffEntry graphicalStaffEntry) {
            GraphicalNote graphicalNote;
            List<GraphicalNote> graphicalNoteList;
            // Whichever voice holds the rest in its first note is the one moved; the other voice's
            // notes are the obstacles.
            if (graphicalStaffEntry.GraphicalVoiceEntries[0].Notes[0].SourceNote.Pitch == null) {
                graphicalNote = graphicalStaffEntry.GraphicalVoiceEntries[0].Notes[0];
                graphicalNoteList = graphicalStaffEntry.GraphicalVoiceEntries[1].Notes;
            }
            else {
                graphicalNoteList = graphicalStaffEntry.GraphicalVoiceEntries[0].Notes;
                graphicalNote = graphicalStaffEntry.GraphicalVoiceEntries[1].Notes[0];
            }

            bool flag = false;
            graphicalStaffEntry.PositionAndShape.calculateAbsolutePositionsRecursiveWithoutTopelement();
            int i = 0;
            int size = graphicalNoteList.Count;
            // Stops at the first note whose margin collides with the rest; without any collision
            // the rest stays where it is.
            while (i < size) {
                GraphicalNote gn2 = graphicalNoteList[i];
                if (graphicalNote.PositionAndShape.marginCollisionDetection(gn2.PositionAndShape)) {
                    flag = true;
                    break;
                }

                i++;
            }

            if (flag) {
                // With a collision: a rest in a linked voice goes 0.5 past the first note's bottom
                // margin; a rest facing a linked voice ends 0.5 short of the last note's top
                // margin. Otherwise, when the first note's bottom is below 2 the rest goes 0.5
                // past it, else it is aligned to the last note's top. Example: bottom 1.5 and rest
                // top margin −1 give y 1.5 + 1 + 0.5 = 3.
                if (graphicalNote.SourceNote.ParentVoiceEntry.ParentVoice is LinkedVoice) {
                    float s = graphicalNoteList[0].PositionAndShape.BorderMarginBottom +
                              graphicalNoteList[0].PositionAndShape.RelativePosition.Y;
                    graphicalNote.PositionAndShape.RelativePosition =
                        new PointF_2D(0, s - graphicalNote.PositionAndShape.BorderMarginTop + 0.5f);
                }
                else {
                    GraphicalNote gn = graphicalNoteList[graphicalNoteList.Count - 1];
                    float tmp1 = gn.PositionAndShape.BorderMarginTop + gn.PositionAndShape.RelativePosition.Y;
                    if (graphicalNoteList[0].SourceNote.ParentVoiceEntry.ParentVoice is LinkedVoice) {
                        graphicalNote.PositionAndShape.RelativePosition =
                            new PointF_2D(0, tmp1 - graphicalNote.PositionAndShape.BorderMarginBottom - 0.5f);
                    }
                    else {
                        float tmp2 = graphicalNoteList[0].PositionAndShape.BorderMarginBottom +
                                     graphicalNoteList[0].PositionAndShape.RelativePosition.Y;
                        if (tmp2 < 2) {
                            graphicalNote.PositionAndShape.RelativePosition =
                                new PointF_2D(0, tmp2 - graphicalNote.PositionAndShape.BorderMarginTop + 0.5f);
                        }
                        else {
                            graphicalNote.PositionAndShape.RelativePosition =
                                new PointF_2D(0, tmp1 - graphicalNote.PositionAndShape.BorderMarginBottom);
                        }
                    }
                }

                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
            }
        }

        /// <summary>
        /// Only ties whose start note belongs to the current staff entry are laid out from it. The
        /// first such tie alone decides whether the entry sits at a system break, and that decision
        /// applies to all of its starting ties.
        /// </summary>
        private void calculateTieCurves() {
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count; i < i1; ++i) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count; j < i2; ++j) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0, i3 = musicSystem.StaffLines.Count; k < i3; ++k) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        for (int l = 0, i4 = staffLine.Measures.Count; l < i4; ++l) {
                            GraphicalMeasure measure = staffLine.Measures[l];
                            for (int m = 0, staffEntriesCount = measure.staffEntries.Count;
                                 m < staffEntriesCount;
                                 ++m) {
                                GraphicalStaffEntry gse = measure.staffEntries[m];
                                List<GraphicalTie> gseTies = gse.GraphicalTies;
                                if (gseTies.Count == 0) {
                                    continue;
                                }

                                List<GraphicalTie> startingTies = new List<GraphicalTie>();
                                foreach (GraphicalTie gt in gseTies) {
                                    if (gt.StartNote != null && gt.StartNote.ParentStaffEntry == gse) {
                                        startingTies.Add(gt);
                                    }
                                }

                                if (startingTies.Count == 0) {
                                    continue;
                                }

                                GraphicalTie gtie = startingTies[0];
                                bool tieIsAtSystemBreak =
                                    gtie.StartNote.ParentStaffEntry.ParentMeasure.ParentStaffLine !=
                                    gtie.EndNote.ParentStaffEntry.ParentMeasure.ParentStaffLine;
                                if (tieIsAtSystemBreak) {
                                    // we have a tie that needs to be drawn over the staff line
                                    // to ease the drawing, we split it into one tie per staff line

                                    // add a new ties to the src gse
                                    PsStaffEntry psse = (PsStaffEntry)gtie.EndNote.ParentStaffEntry;
                                    // The end entry is tracked so clearRecreatedObjects removes
                                    // the second halves added below on the next pass; the cast
                                    // needs the end entry to be a PsStaffEntry.
                                    if (!staffEntriesWithGraphicalTies.Contains(psse)) {
                                        staffEntriesWithGraphicalTies.Add(psse);
                                    }

                                    // add a new ties to the dst gse (with no initial end note)
                                    List<GraphicalTie> endTies = new List<GraphicalTie>();
                                    // Each tie is split: a new tie on the end entry takes over the
                                    // end note, and the original tie loses its end note, leaving
                                    // one half per staff line.
                                    foreach (GraphicalTie tie in startingTies) {
                                        GraphicalTie gt = new GraphicalTie(tie.GetTie, null, null);
                                        gt.EndNote = tie.EndNote;
                                        psse.GraphicalTies.Add(gt);
                                        endTies.Add(gt);
                                        tie.EndNote = null;
                                    }

                                    // call insertTie for both gse, this should link the correct notes again
                                    foreach (GraphicalTie tie in startingTies) {
                                        layoutGraphicalTie(tie, tieIsAtSystemBreak);
                                    }

                                    foreach (GraphicalTie tie in endTies) {
                                        layoutGraphicalTie(tie, tieIsAtSystemBreak);
                                    }
                                }
                                else {
                                    foreach (GraphicalTie tie in startingTies) {
                                        layoutGraphicalTie(tie, tieIsAtSystemBreak);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new SkyBottomLineCalculator is made for each staff line. A staff entry is passed to
        /// layoutFingering when any of its voice entries has technical instructions; the search
        /// stops at the first one found.
        /// </summary>
        private void calculateFingering() {
            for (int i = 0, i1 = graphicalMusicSheet.MusicPages.Count; i < i1; ++i) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[i];
                for (int j = 0, i2 = musicPage.MusicSystems.Count; j < i2; ++j) {
                    MusicSystem musicSystem = musicPage.MusicSystems[j];
                    for (int k = 0, i3 = musicSystem.StaffLines.Count; k < i3; ++k) {
                        StaffLine staffLine = musicSystem.StaffLines[k];
                        SkyBottomLineCalculator skyBottomLineCalculator =
                            new SkyBottomLineCalculator(rules);
                        for (int l = 0, i4 = staffLine.Measures.Count; l < i4; ++l) {
                            GraphicalMeasure measure = staffLine.Measures[l];
                            PointF_2D calculate = measure.PositionAndShape.RelativePosition;
                            for (int m = 0, staffEntriesCount = measure.staffEntries.Count;
                                 m < staffEntriesCount;
                                 ++m) {
                                GraphicalStaffEntry staffEntry = measure.staffEntries[m];
                                bool containsTechnicalInstruction = false;
                                for (int n = 0, gvesCount = staffEntry.GraphicalVoiceEntries.Count;
                                     n < gvesCount;
                                     ++n) {
                                    VoiceEntry ve = staffEntry.GraphicalVoiceEntries[n].ParentVoiceEntry;
                                    if (ve.TechnicalInstructions.Count > 0) {
                                        containsTechnicalInstruction = true;
                                        break;
                                    }
                                }

                                if (containsTechnicalInstruction) {
                                    layoutFingering(staffLine, skyBottomLineCalculator, staffEntry,
                                        calculate);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans the containers to the right in this staff's slot. Empty slots are skipped; the
        /// scan stops at an entry with only rests or with its own lyrics; the last entry passed
        /// becomes the end of the line. Without such an entry no line is drawn. The line sits a
        /// quarter of the label height higher in y, so a height of 2 lowers y by 0.5.
        /// </summary>
        private void calculateLyricExtend(GraphicalLyricEntry lyricEntry) {
            float y = lyricEntry.GraphicalLabel.PositionAndShape.RelativePosition.Y;
            GraphicalStaffEntry gse = lyricEntry.StaffEntryParent;
            StaffLine parentStaffLine = lyricEntry.StaffEntryParent.ParentMeasure.ParentStaffLine;

            GraphicalStaffEntry nextGse = null;
            StaffLine nextStaffLine = null;

            // IdInMusicSheet selects the slot read from each vertical container's StaffEntries.
            int indexInGraphicalMeasureList = gse.ParentMeasure.parentStaff.IdInMusicSheet;
            int nextVerticalContainerIndex = gse.ParentVerticalContainer.Index + 1;

            while (nextVerticalContainerIndex < graphicalMusicSheet.VerticalGraphicalStaffEntryContainers.Count) {
                GraphicalStaffEntry gseTemp =
                    graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[nextVerticalContainerIndex]
                        .StaffEntries[indexInGraphicalMeasureList];
                if (gseTemp == null) {
                    //no staffentry for the next staffline in this container -> keep going to the next container
                    nextVerticalContainerIndex++;
                    continue;
                }

                if (gseTemp.HasOnlyRests()) {
                    break;
                }

                if (gseTemp.LyricsEntries.Count > 0) {
                    break;
                }

                nextGse = gseTemp;
                nextStaffLine = nextGse.ParentMeasure.ParentStaffLine;
                nextVerticalContainerIndex++;
            }

            if (nextGse == null) {
                return;
            }

            if (parentStaffLine == nextStaffLine) {
                float relXLeft = (gse.ParentMeasure.PositionAndShape.RelativePosition.X +
                                  gse.PositionAndShape.RelativePosition.X) +
                                 lyricEntry.GraphicalLabel.PositionAndShape.BorderMarginRight;
                float relXRight = (nextGse.ParentMeasure.PositionAndShape.RelativePosition.X +
                                   nextGse.PositionAndShape.RelativePosition.X) +
                                  nextGse.PositionAndShape.BorderMarginRight;
                y -= lyricEntry.GraphicalLabel.PositionAndShape.Size.Height / 4f;
                // On one staff line, the underscore is drawn only when it would be longer than
                // 0.5.
                if (relXRight - relXLeft > 0.5f) {
                    calculateSingleLyricWordWithUnderscore(parentStaffLine, relXLeft, relXRight, y);
                }
            }
            else {
                // Across a line break, the first segment runs to the right edge of the last
                // measure of the current line.
                float relXLeft = (gse.ParentMeasure.PositionAndShape.RelativePosition.X +
                                  gse.PositionAndShape.RelativePosition.X) +
                                 lyricEntry.GraphicalLabel.PositionAndShape.BorderMarginRight;
                float relXRight = parentStaffLine.Measures.Last().PositionAndShape.RelativePosition.X +
                                  parentStaffLine.Measures.Last().PositionAndShape.Size.Width;
                y -= lyricEntry.GraphicalLabel.PositionAndShape.Size.Height / 4f;

                calculateSingleLyricWordWithUnderscore(parentStaffLine, relXLeft, relXRight, y);

                if (nextGse == null) {
                    return;
                }

                // A second segment on the next line is drawn unless the end entry is the very
                // first entry of that line's first measure.
                if (nextGse != nextGse.ParentMeasure.staffEntries[0] ||
                    nextGse.ParentMeasure != nextGse.ParentMeasure.ParentStaffLine.Measures[0]) {
                    float relativeXStartOfStaffLine = nextStaffLine.Measures[0].staffEntries[0].PositionAndShape
                        .RelativePosition.X;
                    float relativeXStart = (nextGse.ParentMeasure.PositionAndShape.RelativePosition.X +
                                            nextGse.PositionAndShape.RelativePosition.X) +
                                           nextGse.PositionAndShape.BorderMarginRight;
                    calculateSingleLyricWordWithUnderscore(nextStaffLine, relativeXStartOfStaffLine, relativeXStart,
                        y);
                }
            }
        }

        /// <summary>
        /// Only called for entries that are not their word's last syllable, so ownPosition + 1 is
        /// in range. On one line, a gap no wider than BetweenSyllabelMaximumDistance gets one
        /// centered dash and a wider gap gets evenly spaced dashes. Example: gap 10 with a maximum
        /// of 4 gives ceil(2.5) = 3, so calculateDashes is used.
        /// </summary>
        private void calculateSingleLyricWord(GraphicalLyricEntry lyricEntry) {
            SkyBottomLineCalculator skyBottomLineCalculator =
                new SkyBottomLineCalculator(rules);
            GraphicalLyricWord word = lyricEntry.ParentLyricWord;
            int ownPosition = word.GraphicalLyricsEntries.IndexOf(lyricEntry);
            GraphicalLyricEntry nextEntry = null;
            if (ownPosition >= 0) {
                nextEntry = word.GraphicalLyricsEntries[ownPosition + 1];
            }

            if (nextEntry == null) {
                return;
            }

            StaffLine parentStaffLine = lyricEntry.StaffEntryParent.ParentMeasure.ParentStaffLine;
            StaffLine nextStaffLine = nextEntry.StaffEntryParent.ParentMeasure.ParentStaffLine;

            GraphicalStaffEntry gse = lyricEntry.StaffEntryParent;
            GraphicalStaffEntry nextGSE = nextEntry.StaffEntryParent;

            if (lyricEntry.StaffEntryParent.ParentMeasure.ParentStaffLine ==
                nextEntry.StaffEntryParent.ParentMeasure.ParentStaffLine) {
                float relXLeft = (gse.ParentMeasure.PositionAndShape.RelativePosition.X +
                                  gse.PositionAndShape.RelativePosition.X) +
                                 lyricEntry.GraphicalLabel.PositionAndShape.BorderMarginRight;
                float relXRight = (nextGSE.ParentMeasure.PositionAndShape.RelativePosition.X +
                                   nextGSE.PositionAndShape.RelativePosition.X) +
                                  nextEntry.GraphicalLabel.PositionAndShape.BorderMarginLeft;
                float yPos = lyricEntry.GraphicalLabel.PositionAndShape.RelativePosition.Y;
                int countOfChars = 1;
                if (relXRight - relXLeft > rules.BetweenSyllabelMaximumDistance) {
                    countOfChars = (int) Math.Ceiling((relXRight - relXLeft) / rules.BetweenSyllabelMaximumDistance);
                }

                if (countOfChars == 1) {
                    calculateSingleDashForLyricWord(parentStaffLine, relXLeft, relXRight, yPos);
                }
                else {
                    calculateDashes(parentStaffLine, relXLeft, relXRight, yPos);
                }

                return;
            }

            // Across a line break, dashes run from the syllable to the right edge of the current
            // line's last measure.
            float relativeXEndOfStaffLine = (gse.ParentMeasure.PositionAndShape.RelativePosition.X +
                                             gse.PositionAndShape.RelativePosition.X) +
                                            lyricEntry.GraphicalLabel.PositionAndShape.BorderMarginRight;
            float relativeEndX = parentStaffLine.Measures.Last().PositionAndShape.RelativePosition.X +
                                 parentStaffLine.Measures.Last().PositionAndShape.Size.Width;
            float y = lyricEntry.GraphicalLabel.PositionAndShape.RelativePosition.Y;
            calculateDashes(parentStaffLine, relativeXEndOfStaffLine, relativeEndX, y);
            // Dashes on the next line start at its first staff entry and are skipped when the next
            // syllable is on the very first entry of that line.
            if (nextGSE != nextGSE.ParentMeasure.staffEntries[0] ||
                nextGSE.ParentMeasure != nextGSE.ParentMeasure.ParentStaffLine.Measures[0]) {
                float relativeXStartOfStaffLine = nextStaffLine.Measures[0].staffEntries[0].PositionAndShape
                    .RelativePosition.X;
                float relativeXStart =
                    nextGSE.ParentMeasure.PositionAndShape.RelativePosition.X +
                    nextGSE.PositionAndShape.RelativePosition.X +
                    nextEntry.GraphicalLabel.PositionAndShape.BorderMarginLeft;
                y = nextEntry.GraphicalLabel.PositionAndShape.RelativePosition.Y;

                calculateDashes(nextStaffLine, relativeXStartOfStaffLine, relativeXStart, y);
            }
        }

        /// <summary>
        /// Draws one horizontal line at constant y with the rules' underscore width and records the
        /// staff line as carrying lyric words.
        /// </summary>
        private void calculateSingleLyricWordWithUnderscore(StaffLine staffLine, float startX, float endX,
            float y) {
            PointF_2D start = new PointF_2D(startX, y);
            PointF_2D end = new PointF_2D(endX, y);
            GraphicalLine line1 = new GraphicalLine(start, end, rules.LyricUnderscoreLineWidth);
            staffLine.LyricsLines.Add(line1);
            if (!staffLinesWithLyricWords.Contains(staffLine)) {
                staffLinesWithLyricWords.Add(staffLine);
            }
        }

        /// <summary>
        /// The range is cut into at least 2 steps and a dash is centered in each step-long window
        /// that starts half a step in and still ends within the range. Example: range 20 and
        /// minimum distance 5 give 4 steps of 5 and dashes centered at offsets 5, 10 and 15. A
        /// range of 12 gives 2 steps of 6 and only one dash, at offset 6.
        /// </summary>
        private void calculateDashes(StaffLine staffLine, float startX, float endX, float y) {
            float xRange = endX - startX;
            int countOfDashes = Math.Max(2, (int) Math.Floor(xRange / rules.MinimumDistanceBetweenDashes));
            float step = xRange / countOfDashes;
            float start = startX + step / 2;
            float end = start + step;
            while (end <= endX) {
                calculateSingleDashForLyricWord(staffLine, start, end, y);
                start += step;
                end += step;
            }
        }

        /// <summary>
        /// Each dash is a "-" label at lyrics height, parented to the staff line and centered
        /// horizontally between startX and endX.
        /// </summary>
        private void calculateSingleDashForLyricWord(StaffLine staffLine, float startX, float endX, float y) {
            GraphicalSheetLabel label = new GraphicalSheetLabel(new Label("-", TextAlignment.LeftCenter, Fonts.OpenSans), rules.LyricsHeight, TextAlignment.CenterTop, staffLine.PositionAndShape);
            label.setLabelPositionAndShapeBorders();
            staffLine.LyricsDashes.Add(label);
            if (!staffLinesWithLyricWords.Contains(staffLine)) {
                staffLinesWithLyricWords.Add(staffLine);
            }

            PointF_2D pos = new PointF_2D(startX + (endX - startX) / 2, y);
            label.PositionAndShape.RelativePosition = pos;
        }

        /// <summary>
        /// Verse numbers are sorted first. Every staff line is positioned before any dash or extend
        /// is drawn, because words crossing a system break need positions on the following line.
        /// </summary>
        private void calculateLyricsPosition() {
            Dictionary<StaffLine, List<GraphicalStaffEntry>> mapping =
                new Dictionary<StaffLine, List<GraphicalStaffEntry>>();
            for (int i = 0, i1 = graphicalMusicSheet.ParentMusicSheet.Instruments.Count; i < i1; ++i) {
                Instrument instrument = graphicalMusicSheet.ParentMusicSheet.Instruments[i];
                if (instrument.HasLyrics && instrument.LyricVersesNumbers.Count > 0) {
                    instrument.LyricVersesNumbers.Sort();
                }
            }

            for (int musicPageIndex = 0, i2 = graphicalMusicSheet.MusicPages.Count;
                 musicPageIndex < i2;
                 ++musicPageIndex) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[musicPageIndex];
                for (int systemIndex = 0, i3 = musicPage.MusicSystems.Count;
                     systemIndex < i3;
                     ++systemIndex) {
                    MusicSystem musicSystem = musicPage.MusicSystems[systemIndex];
                    for (int staffLineIndex = 0, i4 = musicSystem.StaffLines.Count;
                         staffLineIndex < i4;
                         ++staffLineIndex) {
                        StaffLine staffLine = musicSystem.StaffLines[staffLineIndex];
                        List<GraphicalStaffEntry> gseVectorLyrics =
                            calculateLyricsPositionsInStaffLine(staffLine,
                                staffLine.ParentStaff.ParentInstrument.LyricVersesNumbers);
                        // Dictionary.Add requires each staff line to occur once across all pages
                        // and systems.
                        mapping.Add(staffLine, gseVectorLyrics);
                    }
                }
            }

            for (int musicPageIndex = 0; musicPageIndex < graphicalMusicSheet.MusicPages.Count; ++musicPageIndex) {
                GraphicalMusicPage musicPage = graphicalMusicSheet.MusicPages[musicPageIndex];
                for (int systemIndex = 0; systemIndex < musicPage.MusicSystems.Count; ++systemIndex) {
                    MusicSystem musicSystem = musicPage.MusicSystems[systemIndex];
                    for (int staffLineIndex = 0; staffLineIndex < musicSystem.StaffLines.Count; ++staffLineIndex) {
                        StaffLine staffLine = musicSystem.StaffLines[staffLineIndex];
                        calculateLyricsExtendsAndDashes(mapping[staffLine]); //Gesangstimme
                        //add Lyrics and word connectors to the staffline
                    }
                }
            }
        }

        /// <summary>
        /// Only visible instruments are handled. &amp;&amp; binds tighter than ||, so a
        /// multi-expression with an instantaneous dynamic always qualifies, while a continuous
        /// dynamic qualifies only at its starting multi-expression and only when the
        /// multi-expression has no unknown expressions.
        /// </summary>
        private void calculateDynamicExpressions() {
            for (int i = 0; i < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count; ++i) {
                SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.SourceMeasures[i];
                for (int j = 0, i1 = sourceMeasure.StaffLinkedExpressions.Count; j < i1; ++j) {
                    if (graphicalMusicSheet.MeasureList[i][j].parentStaff.ParentInstrument.Visible) {
                        for (int k = 0, i2 = sourceMeasure.StaffLinkedExpressions[j].Count; k < i2; ++k) {
                            if (sourceMeasure.StaffLinkedExpressions[j][k].InstantaniousDynamic != null ||
                                sourceMeasure.StaffLinkedExpressions[j][k].StartingContinuousDynamic != null &&
                                ReferenceEquals(
                                    sourceMeasure.StaffLinkedExpressions[j][k].StartingContinuousDynamic
                                        .StartMultiExpression,
                                    sourceMeasure.StaffLinkedExpressions[j][k]) &&
                                sourceMeasure.StaffLinkedExpressions[j][k].UnknownList.Count == 0) {
                                calculateDynamicExpressionsForMultiExpression(
                                    sourceMeasure.StaffLinkedExpressions[j][k], i, j);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each octave shift is laid out from the multi-expression where it starts, on visible
        /// instruments only.
        /// </summary>
        private void calculateOctaveShifts() {
            for (int i = 0; i < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count; ++i) {
                SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.SourceMeasures[i];
                for (int j = 0, i1 = sourceMeasure.StaffLinkedExpressions.Count; j < i1; ++j) {
                    if (graphicalMusicSheet.MeasureList[i][j].parentStaff.ParentInstrument.Visible) {
                        for (int k = 0, i2 = sourceMeasure.StaffLinkedExpressions[j].Count; k < i2; ++k) {
                            if (sourceMeasure.StaffLinkedExpressions[j][k].OctaveShiftStart != null) {
                                calculateSingleOctaveShift(sourceMeasure,
                                    sourceMeasure.StaffLinkedExpressions[j][k], i, j);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the entry at horizontalIndex when present, else the nearest non-null entry to
        /// its left in the same slot, or null when none exists down to container 0.
        /// </summary>
        private GraphicalStaffEntry getFirstLeftNotNullStaffEntryFromContainer(int horizontalIndex,
            int verticalIndex, bool multiStaffInstrument) {
            if (graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[horizontalIndex].StaffEntries[verticalIndex] != null) {
                return graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[horizontalIndex]
                    .StaffEntries[verticalIndex];
            }

            for (int i = horizontalIndex - 1; i >= 0; i--)
            {
                GraphicalStaffEntry gse = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[i]
                    .StaffEntries[verticalIndex];
                if (gse != null) {
                    return graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[i]
                        .StaffEntries[verticalIndex];
                }
            }

            return null;
        }

        /// <summary>
        /// Mirror of the left search: the entry at horizontalIndex, else the nearest non-null entry
        /// to its right, or null when none exists up to the last container.
        /// </summary>
        private GraphicalStaffEntry getFirstRightNotNullStaffEntryFromContainer(int horizontalIndex,
            int verticalIndex, bool multiStaffInstrument) {
            if (graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[horizontalIndex].StaffEntries[verticalIndex] != null) {
                return graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[horizontalIndex]
                    .StaffEntries[verticalIndex];
            }

            for (int i = horizontalIndex + 1; i < graphicalMusicSheet.VerticalGraphicalStaffEntryContainers.Count; i++)
            {
                GraphicalStaffEntry gse = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[i]
                    .StaffEntries[verticalIndex];
                if (gse != null) {
                    return graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[i]
                        .StaffEntries[verticalIndex];
                }
            }

            return null;
        }

        /// <summary>
        /// For each measure, repetition instructions at its start are handled before those at its
        /// end, each with the measure index.
        /// </summary>
        private void calculateWordRepetitionInstructions() {
            for (int i = 0; i < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count; ++i) {
                SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.SourceMeasures[i];
                for (int j = 0, i1 = sourceMeasure.FirstRepetitionInstructions.Count; j < i1; ++j) {
                    RepetitionInstruction repInstr = sourceMeasure.FirstRepetitionInstructions[j];
                    calculateWordRepetitionInstruction(repInstr, i);
                }

                for (int j = 0, i1 = sourceMeasure.LastRepetitionInstructions.Count; j < i1; ++j) {
                    RepetitionInstruction repInstr = sourceMeasure.LastRepetitionInstructions[j];
                    calculateWordRepetitionInstruction(repInstr, i);
                }
            }
        }

        /// <summary>
        /// Only the sheet's top-level repetitions are passed in; any nesting is handled inside the
        /// recursive hook.
        /// </summary>
        private void calculateRepetitionEndings() {
            MusicSheet ms = graphicalMusicSheet.ParentMusicSheet;
            for (int i = 0, i1 = ms.Repetitions.Count; i < i1; ++i) {
                Repetition rep = ms.Repetitions[i];
                calcGraphicalRepetitionEndingsRecursively(rep);
            }
        }

        private void calculateTempoExpressions() {
            for (int i = 0; i < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count; ++i) {
                SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.SourceMeasures[i];
                for (int j = 0, i1 = sourceMeasure.TempoExpressions.Count; j < i1; ++j) {
                    calculateTempoExpressionsForMultiTempoExpression(sourceMeasure,
                        sourceMeasure.TempoExpressions[j], i);
                }
            }
        }

        /// <summary>
        /// Multi-expressions with at least one mood or unknown expression are handled, for visible
        /// instruments only.
        /// </summary>
        private void calculateMoodAndUnknownExpressions() {
            for (int i = 0; i < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count; ++i) {
                SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.SourceMeasures[i];
                for (int j = 0, i1 = sourceMeasure.StaffLinkedExpressions.Count; j < i1; ++j) {
                    if (graphicalMusicSheet.MeasureList[i][j].parentStaff.ParentInstrument.Visible) {
                        for (int k = 0, i2 = sourceMeasure.StaffLinkedExpressions[j].Count; k < i2; ++k) {
                            if (sourceMeasure.StaffLinkedExpressions[j][k].MoodList.Count > 0 ||
                                sourceMeasure.StaffLinkedExpressions[j][k].UnknownList.Count > 0) {
                                calculateMoodAndUnknownExpression(
                                    sourceMeasure.StaffLinkedExpressions[j][k], i, j);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from handleVoiceEntry for voice entries with lyrics; openLyricWords is the list
        /// carried across all measures by prepareGraphicalMusicSheet.
        /// </summary>
        protected abstract void handleVoiceEntryLyrics(Dictionary<int, LyricsEntry> lyricsEntries,
            VoiceEntry voiceEntry,
            GraphicalStaffEntry graphicalStaffEntry,
            List<LyricWord> openLyricWords);

        protected abstract void handleVoiceEntryOrnaments(
            OrnamentContainer ornamentContainer,
            VoiceEntry voiceEntry,
            GraphicalStaffEntry graphicalStaffEntry);

        protected abstract void handleVoiceEntryArticulations(
            List<Articulation> articulations,
            VoiceEntry voiceEntry,
            GraphicalStaffEntry graphicalStaffEntry);

        /// <summary>
        /// openBeams is shared by all staves of the current source measure and is created fresh for
        /// each one.
        /// </summary>
        protected abstract void handleBeam(GraphicalNote graphicalNote, Beam beam, List<Beam> openBeams);

        protected abstract void handleTiedGraphicalNote(GraphicalNote tiedGraphicalNote, List<Beam> beams,
            ClefInstruction activeClef,
            ContinuousExpressions.OctaveEnum octaveShiftValue, GraphicalStaffEntry graphicalStaffEntry,
            Fraction duration, Tie openTie, bool isLastTieNote);

        /**
         * Generates GraphicalTuplets and adds them to GraphicalVoiceEntry
         */
        protected abstract void handleTuplet(GraphicalNote graphicalNote, Tuplet tuplet, List<Tuplet> openTuplets);
    }
}
