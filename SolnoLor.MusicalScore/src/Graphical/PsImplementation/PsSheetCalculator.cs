/*
 * Lays out a score graphically by overriding steps of a base sheet calculator. `initialize` builds
 * helper calculators for horizontal layout, stems and ties, then runs preparation and the whole
 * calculation. While measures are created, beams, tuplets and staff-entry links are grouped across
 * notes: each source object is kept in a list of open objects, and the graphical counterpart sits
 * at the same index in a field list. A group leaves both lists once it is filled. Later passes
 * place stems, accidentals, grace notes, lyrics, ornaments, arpeggios and chord symbols per staff
 * entry, number tuplets, compute beam lines, and space staff lines and systems vertically from sky
 * and bottom lines.
 */
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.Lyrics;
using SolnoLor.MusicalScore.Graphical.LayoutModules;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using static SolnoLor.RenderingCommon.Graphical.GraphicalObject;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public partial class PsSheetCalculator : MusicSheetCalculator
    {
        /// <summary>
        /// Created in initialize from the sheet and rules; measure x-layout is delegated to it.
        /// </summary>
        private XLayoutCalculator xLayoutCalculator;
        private StemCalculator stemCalculator;
        /// <summary>
        /// Built in initialize with the base class's staffEntriesWithGraphicalTies list; ties are
        /// created and laid out through it.
        /// </summary>
        private PsTieCalculator tieCalculator;

        /// <summary>
        /// Graphical beams that are still collecting notes; entry i belongs to openBeams[i] in
        /// handleBeam, and initGraphicalMeasuresCreation empties it.
        /// </summary>
        private List<GraphicalBeam> graphicalBeams;
            //** PS **//
            private List<GraphicalTuplet> graphicalTuplets;
            /// <summary>
            /// This list and graphicalTuplets use the same index pairing as graphicalBeams, with
            /// the staffEntryLinks and openTuplets lists passed to their handlers.
            /// </summary>
            private List<GraphicalStaffEntryLink> graphicalStaffEntryLinks;
            //** End of PS **//
        #region lyrics
        private List<GraphicalLyricWord> graphicalLyricWords;
        /// <summary>
        /// Half the measured width of a "-" label at lyrics height, set once in initialize.
        /// </summary>
        private float lyricsDashWidth; // used for mididle dashes in lyrics
        #endregion

        /// <summary>
        /// The base receives a symbol factory here, and initialize assigns another new instance to
        /// symbolFactory.
        /// </summary>
        public PsSheetCalculator() : base(new PsGraphicalSymbolFactory())
        {
        }

		//** PS **//
		private static void calculateStaffLinesYSpacing(
			SkyBottomLineCalculator skyBottomLineCalculator, MusicSystem musicSystem)
		{
			// Called per system from calculateSystemYLayout, and only when the sheet is not a lead
			// sheet.
			skyBottomLineCalculator.optimizeDistanceBetweenStaffLines(musicSystem);
		}

		//** End of PS **//

		public override void initialize(GraphicalMusicSheet graphicalMusicSheet)
        {
            // Rules must be set before the calculators below are built, since each of them is
            // constructed with rules.
            this.graphicalMusicSheet = graphicalMusicSheet;
            this.rules = graphicalMusicSheet.ParentMusicSheet.Rules;
            //** PS **//
            this.xLayoutCalculator = new XLayoutCalculator(graphicalMusicSheet, rules);
            //** End PS **//
            this.stemCalculator = new StemCalculator(rules);
            // The tie calculator gets the base class's list of staff entries with ties at
            // construction, so that list must already exist here.
            this.tieCalculator = new PsTieCalculator(rules, staffEntriesWithGraphicalTies);
            this.symbolFactory = new PsGraphicalSymbolFactory();

            #region lyrics
            // The dash label's borders are computed by setLabelPositionAndShapeBorders before its
            // width is read; a dash 0.8 wide gives a lyricsDashWidth of 0.4.
            GraphicalSheetLabel graphicalDash = new GraphicalSheetLabel(new RenderingCommon.Label("-"), rules.LyricsHeight, TextAlignment.RightCenter, null);
            graphicalDash.setLabelPositionAndShapeBorders();
            lyricsDashWidth = graphicalDash.PositionAndShape.Size.Width / 2;
            #endregion

            // Layout runs at once, so every field above must be set first, because calculate goes
            // through the overrides in this class.
            prepareGraphicalMusicSheet();
            calculate();
        }

        public override void prepareGraphicalMusicSheet()
        {
            // Lyric words are collected afresh on each preparation, before the base preparation
            // runs.
            this.graphicalLyricWords = new List<GraphicalLyricWord>();
            base.prepareGraphicalMusicSheet();
        }

        protected override void clearRecreatedObjects()
        {
            // Base objects are reset first, then ornaments, chord symbols and lyrics return to
            // their default offsets so the next layout pass starts from them.
            base.clearRecreatedObjects();

            // Every entry in staffEntriesWithOrnaments is cast to PsStaffEntry; any other type
            // throws InvalidCastException.
            for (int i = 0, len = staffEntriesWithOrnaments.Count; i < len; ++i)
            {
                PsStaffEntry staffEntry = (PsStaffEntry)staffEntriesWithOrnaments[i];
                for (int j = 0, len1 = staffEntry.GraphicalOrnamentContainers.Count; j < len1; ++j)
                {
                    GraphicalOrnamentContainer graphicalOrnament = staffEntry.GraphicalOrnamentContainers[j];
                    // Delayed turns sit after the first note: x is that note's right border minus
                    // the ornament's left margin. For example, a right border of 1.2 and a left
                    // margin of -0.6 give x = 1.8. This needs at least one voice entry with one
                    // note.
                    if (graphicalOrnament.GetOrnamentContainer.GetOrnament == OrnamentEnum.DelayedTurn ||
                        graphicalOrnament.GetOrnamentContainer.GetOrnament == OrnamentEnum.DelayedInvertedTurn)
                    {
                        graphicalOrnament.PositionAndShape.RelativePosition =
                            new PointF_2D(staffEntry.GraphicalVoiceEntries[0].Notes[0]
                            .PositionAndShape.BorderMarginRight - graphicalOrnament.PositionAndShape.BorderMarginLeft, 2.0f);
                    }
                    else
                    {
                        // All other ornaments go back to x 0, y 2.
                        graphicalOrnament.PositionAndShape.RelativePosition = new PointF_2D(0.0f, 2.0f);
                    }
                }
                // The staff entry's box is recomputed after its ornament children have moved.
                staffEntry.PositionAndShape.calculateBoundingBox();
            }

            // The list is emptied after its reset, so each entry is reset once per call.
            staffEntriesWithOrnaments.Clear();

            for (int i = 0, len = staffEntriesWithChordSymbols.Count; i < len; ++i)
            {
                GraphicalStaffEntry graphicalStaffEntry = staffEntriesWithChordSymbols[i];
                GraphicalChordSymbolContainer chordSymbolContainer = graphicalStaffEntry.GraphicalChordContainer;
                // This is the same default offset that layoutStaffEntry gives chord symbols.
                chordSymbolContainer.PositionAndShape.RelativePosition = new PointF_2D(0.0f, 2.0f);
                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
            }

            staffEntriesWithChordSymbols.Clear();

            //Reset lyrics
            for (int i = 0, len = staffLinesWithLyricWords.Count; i < len; ++i)
            {
                PsStaffLine staffLine = (PsStaffLine)staffLinesWithLyricWords[i];
                for (int j = 0, len1 = staffLine.LyricsDashes.Count; j < len1; ++j)
                {
                    GraphicalSheetLabel toBeRemovedLabel = staffLine.LyricsDashes[j];
                    // Dash labels are detached from the staff line's child elements before the
                    // dash list is cleared, so old dashes do not stay in the bounding-box tree.
                    staffLine.PositionAndShape.ChildElements.Remove(toBeRemovedLabel.PositionAndShape);
                }
                staffLine.LyricsDashes.Clear();
                // Lyrics lines are only dropped from the list; they are not removed from any child
                // collection here.
                staffLine.LyricsLines.Clear();
            }
            // The loop index i is both the source measure index and the measure index passed to
            // findGraphicalStaffEntryFromMeasureList.
            for (int i = 0; i < graphicalMusicSheet.ParentMusicSheet.SourceMeasures.Count; i++)
            {
                SourceMeasure sourceMeasure = graphicalMusicSheet.ParentMusicSheet.SourceMeasures[i];

                for (int staffIndex = 0; staffIndex < sourceMeasure.CompleteNumberOfStaves; ++staffIndex)
                {
                    for (int staffEntryIndex = 0; staffEntryIndex < sourceMeasure.VerticalSourceStaffEntryContainers.Count; staffEntryIndex++)
                    {
                        // A null slot in VerticalSourceStaffEntryContainers[entry][staff] means
                        // that staff has no source entry at that position, so it is skipped.
                        if (sourceMeasure.VerticalSourceStaffEntryContainers[staffEntryIndex][staffIndex] != null)
                        {
                            SourceStaffEntry sourceStaffEntry = sourceMeasure.VerticalSourceStaffEntryContainers[staffEntryIndex][staffIndex];
                            // The graphical staff entry is looked up by staff index, measure index
                            // and source entry, and is used below without a null check.
                            GraphicalStaffEntry graphicalStaffEntry = graphicalMusicSheet.findGraphicalStaffEntryFromMeasureList(staffIndex, i, sourceStaffEntry);
                            for (int j = 0, jlen = sourceStaffEntry.VoiceEntries.Count; j < jlen; ++j)
                            {
                                VoiceEntry voiceEntry = sourceStaffEntry.VoiceEntries[j];
                                // Only voice entries with lyrics trigger a reset, but the reset
                                // covers all lyric labels of the graphical staff entry, moving
                                // them to (0, 4). With several such voice entries, the same labels
                                // are reset again.
                                if (voiceEntry.LyricsEntries.Count > 0)
                                {
                                    for (int k = 0, len = graphicalStaffEntry.LyricsEntries.Count; k < len; ++k)
                                    {
                                        GraphicalLyricEntry entry = graphicalStaffEntry.LyricsEntries[k];
                                        entry.GraphicalLabel.PositionAndShape.RelativePosition = new PointF_2D(0.0f, 4.0f);
                                    }
                                }

                            }
                        }

                    }
                }
            }
        }

            //** PS *//

            protected override float calculateMeasureXLayout(List<GraphicalMeasure> measures)
            {
                // The width result comes straight from the x-layout calculator.
                return this.xLayoutCalculator.calculateXLayoutInMeasure(measures);
            }

            //** End of PS *//

            #region Graphical Measures Calculation

            protected override void initGraphicalMeasuresCreation()
        {
            //** PS *//
            this.graphicalBeams = new List<GraphicalBeam>();
            // All three pending lists start empty before measures are created, so an earlier run's
            // half-filled groups cannot join new notes.
            this.graphicalTuplets = new List<GraphicalTuplet>();
            this.graphicalStaffEntryLinks = new List<GraphicalStaffEntryLink>();
            //** End of PS *//
        }

        
		//** PS *//

		protected override void handleBeam(GraphicalNote graphicalNote, Beam noteBeam, List<Beam> openBeams)
		{
			// Every note passed here must be a PsGraphicalNote.
			PsGraphicalNote psGraphicalNote = (PsGraphicalNote) graphicalNote;
			// The same Beam object arrives once for each of its notes; only the first arrival adds
			// it to openBeams.
			if (!openBeams.Contains(noteBeam))
			{
				openBeams.Add(noteBeam);
			}
			int activeBeamIndex = openBeams.IndexOf(noteBeam);
			// If the beam's index in openBeams has no graphical partner yet, a new GraphicalBeam
			// is appended. For example, with two open beams and one graphical beam, a note of the
			// second beam gives index 1 > 0, so a new beam is added at index 1.
			if (this.graphicalBeams.Count == 0 || activeBeamIndex > this.graphicalBeams.Count - 1)
			{
				GraphicalBeam graphicalBeam = new GraphicalBeam(noteBeam);
				psGraphicalNote.Beam = graphicalBeam;
				graphicalBeam.addOrInsertGraphicalNote(psGraphicalNote);
				this.graphicalBeams.Add(graphicalBeam);
			}
			else
			{
				GraphicalBeam graphicalBeam = this.graphicalBeams[activeBeamIndex];
				psGraphicalNote.Beam = graphicalBeam;
				graphicalBeam.addOrInsertGraphicalNote(psGraphicalNote);
				// The filled check is made only when a note joins an existing graphical beam. When
				// filled, the beam's enums are computed, then the beam leaves both lists at
				// matching positions, which keeps later indices paired.
				if (graphicalBeam.isFilled())
				{
					psGraphicalNote.Beam.initializeBeamEnumsList();
					psGraphicalNote.Beam.calculateBeamEnumsFromExtendedList();
					openBeams.Remove(noteBeam);
					this.graphicalBeams.Remove(graphicalBeam);
				}
			}
		}

		protected override void handleTuplet(
			GraphicalNote graphicalNote, Tuplet tuplet, List<Tuplet> openTuplets)
		{
			Note psNote = graphicalNote.SourceNote;
			// The voice index is the note's voice position inside the tuplet; the note's index
			// within that voice's note list then gives the slot in GraphicalNotes, so the
			// graphical tuplet mirrors the shape of tuplet.Notes.
			int voiceIndex = tuplet.getNoteIndex(psNote);
			int activeTupletIndex;
			if (!openTuplets.Contains(tuplet))
			{
				openTuplets.Add(tuplet);
				// The tuplet's position in openTuplets pairs it with graphicalTuplets, as beams
				// are paired in handleBeam.
				activeTupletIndex = openTuplets.IndexOf(tuplet);
			}
			else
			{
				activeTupletIndex = openTuplets.IndexOf(tuplet);
			}
			PsGraphicalNote psGraphicalNote = (PsGraphicalNote) graphicalNote;
			// A tuplet index past the end of graphicalTuplets means this is the tuplet's first
			// note, so a graphical tuplet is created and appended.
			if (this.graphicalTuplets.Count == 0 || activeTupletIndex > this.graphicalTuplets.Count - 1)
			{
				GraphicalTuplet graphicalTuplet = new GraphicalTuplet(tuplet);
				int graphicalNoteIndex = tuplet.Notes[voiceIndex].IndexOf(psNote);
				psGraphicalNote.Tuplet = graphicalTuplet;
				graphicalTuplet.GraphicalNotes[voiceIndex][graphicalNoteIndex] = psGraphicalNote;
				this.graphicalTuplets.Add(graphicalTuplet);
			}
			else
			{
				GraphicalTuplet graphicalTuplet = this.graphicalTuplets[activeTupletIndex];
				int graphicalNoteIndex = tuplet.Notes[voiceIndex].IndexOf(psNote);
				psGraphicalNote.Tuplet = graphicalTuplet;
				graphicalTuplet.GraphicalNotes[voiceIndex][graphicalNoteIndex] = psGraphicalNote;
				// A filled tuplet is dropped from both lists; its notes keep their reference to it
				// for calculateTupletNumbers.
				if (graphicalTuplet.isFilled()) 
				{
					openTuplets.Remove(tuplet);
					this.graphicalTuplets.Remove(graphicalTuplet);
				}
			}
		}

		/// <summary>
		/// Staff-entry links are grouped like beams and tuplets. Each entry goes to the slot in
		/// GraphicalLinkedStaffEntries that matches its position in Link.LinkStaffEntries, and the
		/// link leaves both lists once filled.
		/// </summary>
		protected override void handleStaffEntryLink(
			GraphicalStaffEntry graphicalStaffEntry, List<StaffEntryLink> staffEntryLinks)
		{
			PsStaffEntry psStaffEntry = (PsStaffEntry) graphicalStaffEntry;
			SourceStaffEntry sourceStaffEntry = psStaffEntry.SourceStaffEntry;
			int staffEntryIndex = sourceStaffEntry.Link.LinkStaffEntries.IndexOf(sourceStaffEntry);
			int linkIndex;
			if (!staffEntryLinks.Contains(sourceStaffEntry.Link))
			{
				staffEntryLinks.Add(sourceStaffEntry.Link);
				linkIndex = staffEntryLinks.IndexOf(sourceStaffEntry.Link);
			}
			else
			{
				linkIndex = staffEntryLinks.IndexOf(sourceStaffEntry.Link);
			}
			// No graphical partner at linkIndex means this is the first staff entry of the link
			// seen, so a new graphical link is appended.
			if (this.graphicalStaffEntryLinks.Count == 0 || linkIndex > this.graphicalStaffEntryLinks.Count - 1)
			{
				GraphicalStaffEntryLink graphicalStaffEntryLink = new GraphicalStaffEntryLink(sourceStaffEntry.Link);
				psStaffEntry.GraphicalLink = graphicalStaffEntryLink;
				graphicalStaffEntryLink.GraphicalLinkedStaffEntries[staffEntryIndex] = psStaffEntry;
				this.graphicalStaffEntryLinks.Add(graphicalStaffEntryLink);
			}
			else
			{
				GraphicalStaffEntryLink graphicalStaffEntryLink =
					this.graphicalStaffEntryLinks[linkIndex];
				psStaffEntry.GraphicalLink = graphicalStaffEntryLink;
				graphicalStaffEntryLink.GraphicalLinkedStaffEntries[staffEntryIndex] = psStaffEntry;
				
				if (graphicalStaffEntryLink.isFilled())
				{
					staffEntryLinks.Remove(sourceStaffEntry.Link);
					this.graphicalStaffEntryLinks.Remove(graphicalStaffEntryLink);
				}
			}
		}

		//** End of PS *//

		protected override void handleTiedGraphicalNote(
			GraphicalNote tiedGraphicalNote, List<Beam> beams, ClefInstruction activeClef, 
			OctaveEnum octaveShiftValue, GraphicalStaffEntry graphicalStaffEntry, Fraction duration, 
			Tie openTie, bool isLastTieNote)
		{
			// On a transposed sheet, the tied note's x offset is reset to 0 while its y is kept;
			// the lead-sheet y reset and the bounding box follow in every case.
			if (this.graphicalMusicSheet.ParentMusicSheet.Transpose != 0)
			{
				tiedGraphicalNote.PositionAndShape.RelativePosition = new PointF_2D(
					0.0f, tiedGraphicalNote.PositionAndShape.RelativePosition.Y);
			}
			resetYPositionForLeadSheet(tiedGraphicalNote.PositionAndShape);
			tiedGraphicalNote.PositionAndShape.calculateBoundingBox();
		}

		/// <summary>
		/// The walk goes through pages, systems, staff lines, measures, staff entries, voice
		/// entries and notes. Each filled tuplet is numbered once, when the walk reaches the note
		/// stored at GraphicalNotes[0][0].
		/// </summary>
		protected override void calculateTupletNumbers()
		{
			for (int p = 0, p1 = this.graphicalMusicSheet.MusicPages.Count; p < p1; ++p)
			{
				GraphicalMusicPage page = this.graphicalMusicSheet.MusicPages[p];

				#region iterate over all lines

				for (int i = 0, len = page.MusicSystems.Count; i < len; ++i)
				{
					MusicSystem musicSystem = page.MusicSystems[i];
					for (int j = 0, len1 = musicSystem.StaffLines.Count; j < len1; ++j)
					{
						StaffLine staffLine = musicSystem.StaffLines[j];
						for (int k = 0, len2 = staffLine.Measures.Count; k < len2; ++k)
						{
							GraphicalMeasure measure = staffLine.Measures[k];
							for (int si = 0, len4 = measure.staffEntries.Count; si < len4; ++si)
							{
								GraphicalStaffEntry graphicalStaffEntry = measure.staffEntries[si];
								for (int v = 0, len1V = graphicalStaffEntry.GraphicalVoiceEntries.Count; v < len1V; ++v)
								{
									List<GraphicalNote> graphicalNotes =
										graphicalStaffEntry.GraphicalVoiceEntries[v].Notes;
									for (int n = 0, len3Nv = graphicalNotes.Count; n < len3Nv; ++n)
									{
										PsGraphicalNote graphicalNote =
											(PsGraphicalNote) graphicalNotes[n];
										if (graphicalNote.Tuplet != null)
										{
											GraphicalTuplet graphicalTuplet = graphicalNote.Tuplet;
											if (graphicalNote == graphicalTuplet.GraphicalNotes[0][0] && graphicalTuplet.isFilled())
											{
												calculateSingleTupletNumber(graphicalTuplet);
											}
										}
									}
								}
							}
						}
					}
				}
				#endregion
				
			}
		}

		/// <summary>
		/// The tie calculator places the tie, including the split case at a system break.
		/// </summary>
		protected override void layoutGraphicalTie(GraphicalTie tie, bool tieIsAtSystemBreak)
		{
		    this.tieCalculator.calculateGraphicalTie(tie, tieIsAtSystemBreak);
		}

		/// <summary>
		/// A new SkyBottomLineCalculator is created on each call from the current rules.
		/// </summary>
		protected override void updateStaffLineBorders(StaffLine staffLine)
        {
            //** PS *//
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules);
            skyBottomLineCalculator.updateStaffLineBorders(staffLine);
            //** End PS *//
		}

		/// <summary>
		/// Within each page, staff-line spacing inside each system is set first, and skipped for
		/// lead sheets. System positions on the page are placed after it, because they depend on
		/// that spacing.
		/// </summary>
		protected override void calculateSystemYLayout()
		{
            //** PS *//
            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules);
            //** End PS *//

            //** PS *//
            for (int p = 0, p1 = this.graphicalMusicSheet.MusicPages.Count; p < p1; ++p)
			{
				GraphicalMusicPage page = this.graphicalMusicSheet.MusicPages[p];
				if (!this.LeadSheet)
				{
					// modify space between staff lines
					for (int i = 0, len = page.MusicSystems.Count; i < len; ++i)
					{
						MusicSystem musicSystem = page.MusicSystems[i];
						calculateStaffLinesYSpacing(skyBottomLineCalculator, musicSystem);
					}
				}
				// update page relative positions according to new space between staff lines
				calculateMusicSystemsRelativePositions(page, skyBottomLineCalculator);
			}
        }
        //** End PS *//
        protected override void layoutStaffEntry(
            GraphicalStaffEntry graphicalStaffEntry, bool measureHasMultipleVoices)
        {
            // Each step reads borders left by the one before, so the bounding box is recalculated
            // between steps; dots and accidentals come before grace notes, and ledger lines before
            // lyrics.
            PsStaffEntry psStaffEntry = (PsStaffEntry) graphicalStaffEntry;

            psStaffEntry.PositionAndShape.calculateBoundingBox();
            handleStaffEntryDotsAndAccidentals(psStaffEntry);
            psStaffEntry.PositionAndShape.calculateBoundingBox();
            this.calcGraceBeforeBordersAndStems(psStaffEntry, measureHasMultipleVoices);
            psStaffEntry.PositionAndShape.calculateBoundingBox();
            this.calcGraceAfterBordersAndStems(psStaffEntry, measureHasMultipleVoices);
            psStaffEntry.calculateLedgerLines(this.rules);
            if (psStaffEntry.LyricsEntries.Count > 0)
            {
                this.calcLyricBorders(psStaffEntry);
            }
            psStaffEntry.PositionAndShape.calculateBoundingBox();
            this.calcOrnamentsBorders(psStaffEntry);
            // Arpeggios are computed only when the graphical entry's in-measure timestamp equals
            // the source entry's timestamp, and only for voice entries that list arpeggio note
            // indices.
            if (graphicalStaffEntry.RelInMeasureTimestamp == graphicalStaffEntry.SourceStaffEntry.Timestamp)
            {
                var voiceEntries = new List<VoiceEntry>();
                for (int i = 0, len = graphicalStaffEntry.SourceStaffEntry.VoiceEntries.Count; i < len; ++i)
                {
                    VoiceEntry voiceEntry = graphicalStaffEntry.SourceStaffEntry.VoiceEntries[i];
                    if (voiceEntry.ArpeggiosNotesIndices.Count > 0)
                    {
                        voiceEntries.Add(voiceEntry);
                    }
                }
                if (voiceEntries.Count > 0)
                {
                    psStaffEntry.calculateArpeggio(voiceEntries, this.rules.ArpeggioDistance);
                }
            }
            // The first graphical instruction is cast to a clef instruction; any other type throws
            // InvalidCastException. It is placed from the entry's left border and scaled by
            // InStaffClefScalingFactor.
            if (psStaffEntry.GraphicalInstructions.Count > 0)
            {
                GraphicalClefInstruction graphicalClef =
                    (GraphicalClefInstruction)psStaffEntry.GraphicalInstructions[0];
                graphicalClef.setInStaffClefRelativePosition(
                    graphicalStaffEntry.PositionAndShape.BorderMarginLeft,
                    this.rules.InStaffClefScalingFactor);
                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
            }

            // Chord symbols get the default offset (0, 2), as in clearRecreatedObjects.
            if (psStaffEntry.GraphicalChordContainer != null)
            {
                GraphicalChordSymbolContainer chordSymbolContainer = psStaffEntry.GraphicalChordContainer;
                chordSymbolContainer.PositionAndShape.RelativePosition = new PointF_2D(0.0f, 2.0f);
                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
            }
        }

        /// <summary>
        /// Tie creation is handed to the tie calculator built in initialize.
        /// </summary>
        protected override GraphicalTie createGraphicalTie(
            Tie tie, GraphicalStaffEntry startGse, GraphicalStaffEntry endGse, 
            GraphicalNote startNote, GraphicalNote endNote)
        {
            //** PS *//
            return this.tieCalculator.CreateGraphicalTie(tie, startGse, endGse, startNote, endNote);
            //** End PS *//
        }

        /// <summary>
        /// One pass over the notes sets beam stem directions and creates stems. Stem direction and
        /// length for unbeamed entries come after that pass, then displaced notes and accidentals.
        /// Last, collisions with a second voice entry are resolved.
        /// </summary>
        protected override void layoutVoiceEntry(
            VoiceEntry voiceEntry, GraphicalVoiceEntry gve, GraphicalStaffEntry graphicalStaffEntry, 
            bool hasPitchedNote, bool measureHasMultipleVoices)
        {
            
            List<GraphicalNote> GraphicalNotes = gve.Notes;
            bool stemHasBeenCreated = false;
            bool hasBeam = false;
            PsStaffEntry psStaffEntry = (PsStaffEntry) graphicalStaffEntry;

            // first loop to create stem and calculate beam
            // also calculate stem when note has a beam (needs direction calculated for all notes in voice)
            // as well as grace notes
            for (int j = 0; j < GraphicalNotes.Count; j++)
            {
                var graphicalNote = (PsGraphicalNote) GraphicalNotes[j];
                if (graphicalNote.Beam != null)
                {
                    // Direction is set once for the whole beam, at its first note, so later beam
                    // notes follow it.
                    if (graphicalNote == graphicalNote.Beam.Notes[0])
                    {
                        this.stemCalculator.setBeamStemDirection(
                            graphicalNote.Beam, graphicalNote, measureHasMultipleVoices, voiceEntry.IsGrace);
                                    
                    }
                    hasBeam = true;
                }
                // Stems and grace slash lines are handled unless the staff entry's link belongs to
                // this very voice entry; only the note at index 0 tries to create a stem.
                if (psStaffEntry.GraphicalLink == null ||
                    (psStaffEntry.GraphicalLink != null &&
                    psStaffEntry.GraphicalLink.GetStaffEntryLink.GetVoiceEntry != voiceEntry))
                {
                    if (j == 0)
                    {
                        stemHasBeenCreated = graphicalNote.checkAndCreateStem();
                    }

                    if (graphicalNote.ParentVoiceEntry.ParentVoiceEntry.HasGraceSlash)
                    {
                        graphicalNote.CalculateGraceNoteLine();
                    }
                }
            }
            // Beamed voice entries already got their direction from setBeamStemDirection, so only
            // unbeamed entries with a new stem get it here.
            if (stemHasBeenCreated && !hasBeam)
            {
                this.stemCalculator.setStemDirection(psStaffEntry, gve, measureHasMultipleVoices, voiceEntry.IsGrace);
            }
            // Stem length is computed only for pitched, unbeamed entries with a new stem; grace
            // notes use GraceNoteScalingFactor, others 1.0.
            if (hasPitchedNote && !hasBeam && stemHasBeenCreated)
            {
                float scalingFactor = voiceEntry.IsGrace ?
                    this.rules.GraceNoteScalingFactor : 1.0F;
                this.stemCalculator.calculateVoiceEntryStem(gve, scalingFactor);
            }
            // Displaced note heads can only occur in chords, so single notes skip the check.
            if (GraphicalNotes.Count > 1)
            {
                psStaffEntry.checkVoiceEntryForDisplacedNotes(gve, this.rules);
            }
            psStaffEntry.handleVoiceEntryAccidentals(gve);

            // When the staff entry has several voice entries, voice 1 is compared with
            // GraphicalVoiceEntries[1] and may be shifted along x. The label holds the measure
            // number and timestamp.
            if (psStaffEntry.GraphicalVoiceEntries.Count > 1 && gve.ParentVoiceEntry.ParentVoice.VoiceId == 1)
            {
                string str = $"M={psStaffEntry.ParentMeasure.measureNumber} T=[{gve.RelInMeasureTimestamp}]";
                GraphicalVoiceEntry psGve = psStaffEntry.GraphicalVoiceEntries[1];
                clearCollision(gve, psGve,str);
            }

        }
        /// <summary>
        /// Each voice entry's vertical extent is the minimum and maximum note y padded by 0.5, and
        /// cases are tested in order. For example, gve1 at y 3.0 spans [2.5, 3.5] and gve2 at y 2.0
        /// spans [1.5, 2.5]; then gV1Min 2.5 &gt;= gV2Max 2.5, so gve1 moves right by 0.5.
        /// </summary>
        private void clearCollision(GraphicalVoiceEntry gve1, GraphicalVoiceEntry gve2, string str="")
        {
            float gV1Min = gve1.Notes.Min(n => n.PositionAndShape.RelativePosition.Y)-0.5f;
            float gV1Max = gve1.Notes.Max(n => n.PositionAndShape.RelativePosition.Y)+0.5f;
            bool gV1HasChord = gve1.Notes.Count > 1;

            float gV2Min = gve2.Notes.Min(n => n.PositionAndShape.RelativePosition.Y) - 0.5f;
            float gV2Max = gve2.Notes.Max(n => n.PositionAndShape.RelativePosition.Y) + 0.5f;
            bool gV2HasChord = gve2.Notes.Count > 1;

            // If gve1's extent ends at or above where gve2's begins, gve1 stays put.
            if (gV1Max <= gV2Min) // out of staff, no need to displace gve
            {
            }
            else if (gV1Min >= gV2Max) // shift bottom (gve1)
            {
                moveGve(gve1, 0.5f);
            }
            else if ((gV2Max - gV1Min) == 0.5f)
            {
                moveGve(gve1, 0.75f);
            }
            else if (((gV1Max - gV2Min)) == 1.0f)
            {
                // A difference of exactly 1.0 occurs when both entries have one note at the same
                // y. Matching head fill (first note of gve1, last of gve2) leaves gve1 in place;
                // otherwise it moves left by 1.25.
                if (isFilledNote(gve1, 0)==isFilledNote(gve2, -1))
                {
                    return;
                }
                else
                {
                    moveGve(gve1, -1.25f);
                }

            }
            else if (((gV1Max-gV2Min)) == 0.5f)
            {
                // For example, gve1 at y 2.0 spans [1.5, 2.5] and gve2 at y 2.5 spans [2.0, 3.0],
                // giving 0.5, so gve1 moves left by 1.0.
                moveGve(gve1, -1.0f);
            }
        }
        /// <summary>
        /// Index 0 reads the first note; any other index, such as -1, reads the last note.
        /// </summary>
        private bool isFilledNote(GraphicalVoiceEntry gve,int index)
        {
            if (index == 0)
                return gve.Notes[0].SourceNote.HeadShapeFilled;
            else return gve.Notes[gve.Notes.Count - 1].SourceNote.HeadShapeFilled;
        }
        /// <summary>
        /// Only the voice entry's relative x changes, by XShift; its y is kept.
        /// </summary>
        private void moveGve(GraphicalVoiceEntry gve,float XShift)
        {
            PointF_2D newRelativePos = new PointF_2D(gve.PositionAndShape.RelativePosition.X + XShift, gve.PositionAndShape.RelativePosition.Y);
            gve.PositionAndShape.RelativePosition = newRelativePos;
        }

        protected override void layoutOrnament(
            OrnamentContainer ornaments, VoiceEntry voiceEntry, GraphicalStaffEntry graphicalStaffEntry)
        {
            //** PS *//
            var psStaffEntry = (PsStaffEntry) graphicalStaffEntry;
            // The staff entry computes the ornament from the voice entry, using the beam width and
            // the rules.
            psStaffEntry.calculateOrnament(voiceEntry, this.rules.BeamWidth, this.rules);
            //** End PS *//
        }

        /// <summary>
        /// Placement is delegated to the parent staff entry, which must be a PsStaffEntry.
        /// </summary>
        protected override void layoutArticulationMarks(
            List<global::MusicalScore.VoiceData.Articulation> articulations, GraphicalVoiceEntry graphicalVoiceEntry)
        {
            ((PsStaffEntry)graphicalVoiceEntry.ParentStaffEntry).placeArticulationMarks(
                articulations, graphicalVoiceEntry);
        }

        /// <summary>
        /// Beam lines are computed once per beam, at its first note, and only for filled beams; the
        /// grace entries before and after the staff entry get their beams afterwards.
        /// </summary>
        protected override void layoutBeams(
            GraphicalStaffEntry staffEntry)
        {
            foreach (GraphicalVoiceEntry gve in staffEntry.GraphicalVoiceEntries)
            {
                foreach (GraphicalNote gn in gve.Notes)
                {
                    PsGraphicalNote graphicalNote = (PsGraphicalNote) gn;

                    if (graphicalNote.Beam != null && graphicalNote.Beam.isFilled()
                            && graphicalNote == graphicalNote.Beam.Notes[0])
                    {
                        graphicalNote.Beam.computeLines(this.rules);
                    }
                }
            }
            calcGraceBeams(staffEntry.GraceStaffEntriesBefore, staffEntry);
            calcGraceBeams(staffEntry.GraceStaffEntriesAfter, staffEntry);
        }
        #endregion
    }
}
