/*
 * Builds the graphical lyrics for a voice entry, stacks the music systems on a page, and lays out
 * tuplet numbers and brackets. It also widens or places the borders of lyrics, ornaments and grace
 * notes. handleVoiceEntryLyrics turns each lyrics entry into a graphical entry and groups
 * syllables into graphical words. It does this through two lists kept side by side: the lyricWords
 * argument and the graphicalLyricWords field. calculateSingleTupletNumber reads the notes' stems,
 * beams and articulations to choose between a bare number and a number with bracket lines. It
 * places both against sky and bottom lines queried and updated through a SkyBottomLineCalculator
 * it creates. The border helpers change PositionAndShape margins or positions in place and
 * recompute bounding boxes after each change.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical.Lyrics;
using SolnoLor.MusicalScore.Graphical.NoteBindingElements;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Lyrics;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public partial class PsSheetCalculator : MusicSheetCalculator
    {
        #region Protected methods

        /// <summary>
        /// Adds one graphical lyrics entry per verse to the staff entry, in ascending verse order.
        /// Each syllable that belongs to a word is attached to a GraphicalLyricWord shared by all
        /// syllables of that word, even across staff entries.
        /// </summary>
        protected override void handleVoiceEntryLyrics(Dictionary<int, LyricsEntry> lyricsEntries, VoiceEntry voiceEntry, GraphicalStaffEntry graphicalStaffEntry, List<LyricWord> lyricWords)
        {
            // Only the verse number orders the entries; the dictionary key itself plays no further
            // part. LINQ orderby is stable, so entries with equal verse numbers keep the
            // dictionary's enumeration order.
            var sortedByValueOfVerseNumber = from key in lyricsEntries
                                             orderby key.Value.VerseNumber
                                             select key;
            KeyValuePair<int, LyricsEntry>[] sortedPairs = sortedByValueOfVerseNumber.ToArray();

            for (int i = 0, len = sortedPairs.Length; i < len; i++)
            {
                KeyValuePair<int, LyricsEntry> kvp = sortedPairs[i];

                LyricsEntry le = kvp.Value;
                var gle = ((PsGraphicalSymbolFactory)symbolFactory).createGraphicalLyricsEntry(le, graphicalStaffEntry);
                graphicalStaffEntry.LyricsEntries.Add(gle);
                GraphicalSheetLabel label = gle.GraphicalLabel;
                // Sets the label's position and border margins from its text; calcLyricBorders
                // later changes these same margins by the dash width.
                label.setLabelPositionAndShapeBorders();

                if (le.Word != null)
                {
                    // The syllable's position inside its word picks the slot it fills in the
                    // graphical word's GraphicalLyricsEntries.
                    int lyricNumberInWord = le.Word.Syllables.IndexOf(le);
                    int indexOfWordInArray;
                    // lyricWords and graphicalLyricWords are kept index-aligned: the word at index
                    // k in one has its graphical word at index k in the other. New words are
                    // appended to both, and completed words are removed from both together.
                    if (!lyricWords.Contains(le.Word))
                    {
                        lyricWords.Add(le.Word);
                        indexOfWordInArray = lyricWords.IndexOf(le.Word);
                    }
                    else
                    {
                        indexOfWordInArray = lyricWords.IndexOf(le.Word);
                    }
                    // An index past the end of graphicalLyricWords means no graphical word exists
                    // yet for this word. For example, with two open words, a new third word gets
                    // index 2, which is greater than 1, so a graphical word is created and
                    // appended.
                    if (graphicalLyricWords.Count == 0 || indexOfWordInArray > graphicalLyricWords.Count - 1)
                    {
                        GraphicalLyricWord word = ((PsGraphicalSymbolFactory)symbolFactory).createGraphicalLyricWord(le.Word);
                        gle.ParentLyricWord = word;
                        word.GraphicalLyricsEntries[lyricNumberInWord] = gle;
                        graphicalLyricWords.Add(word);
                    }
                    else
                    {
                        GraphicalLyricWord word = graphicalLyricWords[indexOfWordInArray];
                        gle.ParentLyricWord = word;
                        word.GraphicalLyricsEntries[lyricNumberInWord] = gle;
                        // Once every syllable slot of the word is set, the word is dropped from
                        // both lists together. This keeps the remaining indices aligned, since
                        // both lists shift down by one at the same position.
                        if (word.isFilled())
                        {
                            lyricWords.Remove(le.Word);
                            graphicalLyricWords.Remove(word);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets each system's position relative to the page: the first below the top margin, each
        /// later one below the previous system. The page must hold at least one system, because
        /// index 0 is read first.
        /// </summary>
        private void calculateMusicSystemsRelativePositions(GraphicalMusicPage graphicalMusicPage, SkyBottomLineCalculator skyBottomLineCalculator)
        {
            var allMusicSystems = graphicalMusicPage.MusicSystems;
            PointF_2D systemPositionInPage = new PointF_2D(rules.PageLeftMargin + rules.SystemLeftMargin, 0.0F);
            MusicSystem firstSystem = graphicalMusicPage.MusicSystems[0];

            // Only the first page of the sheet reserves room for the title: title height and
            // bottom distance are added there. Other pages use just the top margin plus the title
            // top distance.
            if (graphicalMusicPage==graphicalMusicPage.Parent.MusicPages[0])
            {
                systemPositionInPage.Y = rules.PageTopMargin + rules.TitleTopDistance + rules.SheetTitleHeight + rules.TitleBottomDistance;
            }
            else
            {
                systemPositionInPage.Y = rules.PageTopMargin + rules.TitleTopDistance;
            }

            firstSystem.PositionAndShape.RelativePosition = systemPositionInPage;
            // Systems are placed in order, because each Y is derived from the already set Y of the
            // system before it.
            for (int i = 1; i < allMusicSystems.Count; i++)
            {
                MusicSystem currentSystem = allMusicSystems[i];

                systemPositionInPage = new PointF_2D(rules.PageLeftMargin + rules.SystemLeftMargin, 0.0F);

                MusicSystem previousSystem = allMusicSystems[i - 1];
                // Needed clearance comes from three parts: how far the previous system's bottom
                // line reaches below its last staff (bottom line max minus StaffHeight), how far
                // the current system's sky line reaches above its first staff, and the minimum
                // gap. For example, bottom max 7, StaffHeight 4, sky min -3 and minimum gap 1 give
                // 7 - 4 + 3 + 1 = 7.
                float bottomStaffLineDistance = skyBottomLineCalculator.getBottomLineMax(previousSystem.StaffLines.Last()) - rules.StaffHeight + Math.Abs(skyBottomLineCalculator.getSkyLineMin(currentSystem.StaffLines[0])) + rules.MinimumAllowedDistanceBetweenSystems;
                // New Y is the previous system's Y, plus its last staff's offset, plus
                // StaffHeight, plus the larger of SystemDistance and the clearance. For example,
                // 10 + 20 + 4 + max(6, 7) = 41.
                systemPositionInPage.Y = previousSystem.PositionAndShape.RelativePosition.Y + previousSystem.StaffLines.Last().PositionAndShape.RelativePosition.Y + rules.StaffHeight +
                    Math.Max(rules.SystemDistance, bottomStaffLineDistance);

                currentSystem.PositionAndShape.RelativePosition = systemPositionInPage;
            }
        }

        /// <summary>
        /// Creates the tuplet's number label and, when needed, four bracket lines (two horizontal,
        /// two vertical hooks), positions them within the measure, and adds the tuplet to the
        /// measure's Tuplets. Sky or bottom lines are raised over the covered range so the space is
        /// reserved.
        /// </summary>
        private void calculateSingleTupletNumber(GraphicalTuplet graphicalTuplet)
        {
            // GraphicalNotes holds one note list per tuplet step; the first note of the first list
            // and of the last list mark the tuplet's ends.
            PsGraphicalNote firstNote = graphicalTuplet.GraphicalNotes[0][0];
            PsGraphicalNote lastNote = graphicalTuplet.GraphicalNotes[graphicalTuplet.GraphicalNotes.Count - 1][0];
            // Measure and staff line come from the first note, so all index and position work
            // below is done within that one measure.
            GraphicalMeasure measure = firstNote.ParentStaffEntry.ParentMeasure;
            StaffLine line = measure.ParentStaffLine;

            // An end note without a stem is swapped for the last note of the same list, which may
            // carry the stem.
            if (firstNote != null && firstNote.NoteStem == null)
            {
                firstNote = graphicalTuplet.GraphicalNotes[0][graphicalTuplet.GraphicalNotes[0].Count - 1];
            }

            if (lastNote != null && lastNote.NoteStem == null)
            {
                lastNote = graphicalTuplet.GraphicalNotes[graphicalTuplet.GraphicalNotes.Count - 1][graphicalTuplet.GraphicalNotes[graphicalTuplet.GraphicalNotes.Count - 1].Count - 1];
            }



            if (firstNote != null && lastNote != null)
            {
                int tupletNumber = 0;
                // A TupletLabelNumber of 0 counts as unset, and the number is then found from the
                // tuplet itself.
                if (graphicalTuplet.GetTuplet.TupletLabelNumber != 0)
                {
                    tupletNumber = graphicalTuplet.GetTuplet.TupletLabelNumber;
                } else
                {
                    tupletNumber = graphicalTuplet.findTupletNumber();
                }

                string number = tupletNumber.ToString(CultureInfo.InvariantCulture);
                GraphicalSheetLabel tupletLabel = new GraphicalSheetLabel(new Label(number, TextAlignment.CenterBottom, Fonts.FontVerdana), rules.TupletNumberLabelHeight, TextAlignment.CenterCenter, measure.PositionAndShape);
                tupletLabel.setLabelPositionAndShapeBorders();
                PointF_2D tupletLabelPosition = new PointF_2D();
                // Label X is the midpoint between the first and last staff entries. For example,
                // entries at 2 and 10 give 2 + (10 - 2) / 2 = 6.
                tupletLabelPosition.X = firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + (lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X - firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X) / 2;

                var skyl = new SkyBottomLineCalculator(rules);
                PlacementEnum defPlacement;
                bool drawBeam = false;
                StemEnum direction = StemEnum.StemNone;
                GraphicalBeam bm = null;

                // Stem direction comes from the first note's stem, else the last note's. It stays
                // StemNone when neither note has a stem.
                if (firstNote.NoteStem != null || lastNote.NoteStem != null)
                {
                    direction = firstNote.NoteStem != null ? firstNote.NoteStem.Direction : lastNote.NoteStem.Direction;
                }

                int beams = 0;

                // Counts the steps whose first note is beamed.
                for (int i = 0, len = graphicalTuplet.GraphicalNotes.Count; i < len; i++) {
                    List<PsGraphicalNote> gnl = graphicalTuplet.GraphicalNotes[i];
                    if (gnl[0].Beam != null)
                    {
                        beams++;
                    }
                }

                // Beam mode applies when both end notes are beamed, or when the beamed steps are
                // at least three quarters of the tuplet number. For example, in a triplet with an
                // unbeamed end, 2 beamed steps give 2/3, about 0.67, which is not enough; 3 give
                // 1.0. The loop then keeps the first beam found.
                if (firstNote.Beam != null && lastNote.Beam != null || (firstNote.Beam == null || lastNote.Beam == null) && beams > 0 && (float)beams / tupletNumber >= 0.75f)
                {
                    drawBeam = true;
                    for (int i = 0, len = graphicalTuplet.GraphicalNotes.Count; i < len; i++)
                    {
                        List<PsGraphicalNote> gnl = graphicalTuplet.GraphicalNotes[i];
                        if (gnl[0].Beam != null)
                        {
                            bm = gnl[0].Beam;
                            break;
                        }
                    }
                }

                // Down stems place the number below; up stems and missing stems place it above.
                if (!drawBeam)
                {
                    defPlacement = direction == StemEnum.StemDown ? PlacementEnum.Below : PlacementEnum.Above;
                }
                else
                {
                    defPlacement = direction == StemEnum.StemDown ? PlacementEnum.Below : PlacementEnum.Above;
                }

                // An instrument named exactly "Voice" always gets the number above, whatever the
                // stems say.
                if (firstNote.ParentStaffEntry.SourceStaffEntry.ParentStaff.ParentInstrument.Name == "Voice")
                {
                    defPlacement = PlacementEnum.Above;
                }

                bool hasArticulations = false;

                // Looks for articulations in the staff entries from the first note's entry up to,
                // but not including, the last note's entry.
                for (int i = measure.staffEntries.IndexOf(firstNote.ParentStaffEntry); i < measure.staffEntries.IndexOf(lastNote.ParentStaffEntry); i++)
                {
                    if (measure.staffEntries[i].GraphicalVoiceEntries.Any(gve => gve.Articulations.Count > 0))
                    {
                        hasArticulations = true;
                        break;
                    }
                }

                PointF_2D p1 = new PointF_2D();
                PointF_2D p2 = new PointF_2D();
                float tupletMinOrMax = 0.0f;

                // Brackets are drawn whenever beam mode is off, and also in beam mode if
                // articulations were found.
                if ((!drawBeam || hasArticulations))
                {
                    float lineWidth = rules.TupletLineWidth * 1;

                    if (defPlacement == PlacementEnum.Above)
                    {
                        // Above the staff the label is left-aligned, and its borders are
                        // recomputed so the margins used below match that alignment.
                        tupletLabel.Label.TextAlignment = TextAlignment.LeftCenter;
                        tupletLabel.setLabelPositionAndShapeBorders();

                        if (firstNote.NoteHead != null)
                        {
                            // These X values are in staff-line coordinates (measure X added)
                            // because they bound the sky line range under the bracket, from the
                            // first note's left edge to the last note's right edge.
                            p1.X = measure.PositionAndShape.RelativePosition.X + firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.NoteHead.PositionAndShape.BorderLeft;
                        }
                        else
                        {
                            p1.X = measure.PositionAndShape.RelativePosition.X + firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.PositionAndShape.BorderLeft;
                        }

                        if (lastNote.NoteHead != null)
                        {
                            p2.X = measure.PositionAndShape.RelativePosition.X + lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.NoteHead.PositionAndShape.BorderRight;
                        }
                        else
                        {
                            p2.X = measure.PositionAndShape.RelativePosition.X + lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.PositionAndShape.BorderRight;
                        }

                        // Clamping to at most 0 keeps the label from sitting lower than 0 even if
                        // the sky line is lower there. Subtracting the bottom margin sets the
                        // label's bottom on that line. For example, sky min -3 and bottom margin
                        // 0.5 give Y = -3.5; a sky min of +1 is clamped to 0, giving Y = -0.5.
                        tupletMinOrMax = Math.Min(0.0f, skyl.getSkyLineMinInRange(line, p1.X, p2.X));
                        tupletLabelPosition.Y = tupletMinOrMax - tupletLabel.PositionAndShape.BorderMarginBottom;
                        // Raises the sky line over the bracket range to the label's top, so later
                        // elements placed against it stay clear of the number.
                        skyl.setSkyLineInRange(line, p1.X, p2.X, tupletLabelPosition.Y + tupletLabel.PositionAndShape.BorderMarginTop);

                        if (firstNote.NoteHead != null)
                        {
                            // Bracket points are measure-relative (no measure X), like the label,
                            // and sit half the label height above the label's Y.
                            p1 = new PointF_2D(firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.NoteHead.PositionAndShape.BorderLeft, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        else
                        {
                            p1 = new PointF_2D(firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.PositionAndShape.BorderLeft, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        // The left horizontal line stops at the label's left border so it does not
                        // cross the number.
                        p2 = new PointF_2D(tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginLeft, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);

                        GraphicalLine hl1 = new GraphicalLine(p1, p2, lineWidth);
                        graphicalTuplet.LeftHorizontalLine = hl1;

                        // The left hook hangs from the horizontal line at the first note's left
                        // edge down to the label's Y.
                        p1 = new PointF_2D(p1.X, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);
                        p2 = new PointF_2D(p1.X, tupletLabelPosition.Y);
                        GraphicalLine vl1 = new GraphicalLine(p1, p2, lineWidth);
                        graphicalTuplet.LeftVerticalLine = vl1;



                        // The right horizontal line runs from the label's right border to the last
                        // note's right edge.
                        p1 = new PointF_2D(tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginRight, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);

                        if (lastNote.NoteHead != null)
                        {
                            p2 = new PointF_2D(lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.NoteHead.PositionAndShape.BorderRight, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        else
                        {
                            p2 = new PointF_2D(lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.PositionAndShape.BorderRight, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        GraphicalLine hl2 = new GraphicalLine(p1, p2, lineWidth);
                        graphicalTuplet.RightHorizontalLine = hl2;

                        // The right hook is at the last note's right edge, where the right
                        // horizontal line ended.
                        p1 = new PointF_2D(p2.X, tupletLabelPosition.Y - tupletLabel.PositionAndShape.Size.Height / 2);
                        p2 = new PointF_2D(p2.X, tupletLabelPosition.Y);
                        GraphicalLine vl2 = new GraphicalLine(p1, p2, lineWidth);
                        graphicalTuplet.RightVerticalLine = vl2;
                    }
                    else
                    {
                        // Below the staff the label keeps its centre alignment, and everything
                        // mirrors the above case using the bottom line.
                        if (firstNote.NoteHead != null)
                        {
                            p1.X = measure.PositionAndShape.RelativePosition.X + firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.NoteHead.PositionAndShape.BorderLeft;
                        }
                        else
                        {
                            p1.X = measure.PositionAndShape.RelativePosition.X + firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.PositionAndShape.BorderLeft;
                        }

                        if (lastNote.NoteHead != null)
                        {
                            p2.X = measure.PositionAndShape.RelativePosition.X + lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.NoteHead.PositionAndShape.BorderRight;
                        }
                        else
                        {
                            p2.X = measure.PositionAndShape.RelativePosition.X + lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.PositionAndShape.BorderRight;
                        }

                        // Clamping to at least 4.0 keeps the label from sitting higher than 4.0.
                        // Subtracting the top margin puts the label's top on the bottom line, and
                        // the bottom line is then moved down to the label's bottom.
                        tupletMinOrMax = Math.Max(4.0f, skyl.getBottomLineMaxInRange(line, p1.X, p2.X));
                        tupletLabelPosition.Y = tupletMinOrMax - tupletLabel.PositionAndShape.BorderMarginTop;
                        skyl.setBottomLineInRange(line, p1.X, p2.X, tupletLabelPosition.Y + tupletLabel.PositionAndShape.BorderMarginBottom);

                        if (firstNote.NoteHead != null)
                        {
                            p1 = new PointF_2D(firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.NoteHead.PositionAndShape.BorderLeft, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        else
                        {
                            p1 = new PointF_2D(firstNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + firstNote.PositionAndShape.BorderLeft, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        p2 = new PointF_2D(tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginLeft, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);
                        GraphicalLine hl1 = null;
                        
                        // Endpoints are ordered so each horizontal line runs left to right, even
                        // when the label lies left of the first note.
                        if (p1.X < p2.X)
                        {
                            hl1 = new GraphicalLine(p1, p2, lineWidth);
                        } else
                        {
                            hl1 = new GraphicalLine(p2, p1, lineWidth);
                        }

                        graphicalTuplet.LeftHorizontalLine = hl1;

                        p1 = new PointF_2D(p1.X, tupletLabelPosition.Y);
                        p2 = new PointF_2D(p1.X, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);

                        GraphicalLine vl1 = null;

                        // Vertical hooks are ordered top to bottom; here they run from the label's
                        // Y down half the label height.
                        if (p1.Y< p2.Y)
                        {
                            vl1 = new GraphicalLine(p1, p2, lineWidth);
                        }
                        else
                        {
                            vl1 = new GraphicalLine(p2, p1, lineWidth);
                        }
                        graphicalTuplet.LeftVerticalLine = vl1;

                        p1 = new PointF_2D(tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginRight, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);

                        if (lastNote.NoteHead != null)
                        {
                            p2 = new PointF_2D(lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.NoteHead.PositionAndShape.BorderRight, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);
                        }
                        else
                        {
                            p2 = new PointF_2D(lastNote.ParentStaffEntry.PositionAndShape.RelativePosition.X + lastNote.PositionAndShape.BorderRight, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);
                        }

                        GraphicalLine hl2 = null;

                        if (p1.X < p2.X)
                        {
                            hl2 = new GraphicalLine(p1, p2, lineWidth);
                        }
                        else
                        {
                            hl2 = new GraphicalLine(p2, p1, lineWidth);
                        }

                        graphicalTuplet.RightHorizontalLine = hl2;

                        p1 = new PointF_2D(p2.X, tupletLabelPosition.Y);
                        p2 = new PointF_2D(p1.X, tupletLabelPosition.Y + tupletLabel.PositionAndShape.Size.Height / 2);
                        GraphicalLine vl2 = null;

                        if (p1.Y < p2.Y)
                        {
                            vl2 = new GraphicalLine(p1, p2, lineWidth);
                        }
                        else
                        {
                            vl2 = new GraphicalLine(p2, p1, lineWidth);
                        }

                        graphicalTuplet.RightVerticalLine = vl2;
                    }
                }
                else
                {
                    // Beam mode draws no lines and only places the label. If the beam is not
                    // filled, the label keeps Y = 0 and the midpoint X.
                    if (bm.isFilled())
                    {
                        if (defPlacement == PlacementEnum.Above)
                        {
                            tupletLabel.Label.TextAlignment = TextAlignment.LeftCenter;
                            tupletLabel.setLabelPositionAndShapeBorders();
                            if (firstNote.NoteStem != null && firstNote.NoteStem.Direction == StemEnum.StemUp)
                            {
                                // With an up stem the label is shifted right by the note head's
                                // right border.
                                tupletLabelPosition.X += firstNote.NoteHead.PositionAndShape.BorderRight;
                            }
                            else if (lastNote.NoteStem != null && lastNote.NoteStem.Direction == StemEnum.StemUp)
                            {
                                tupletLabelPosition.X += lastNote.NoteHead.PositionAndShape.BorderRight;
                            }

                            // In beam mode only the label's own width, in staff-line coordinates,
                            // is checked against the sky line, not the whole tuplet span.
                            p1.X = measure.PositionAndShape.RelativePosition.X + tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginLeft;
                            p2.X = measure.PositionAndShape.RelativePosition.X + tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginRight;
                            tupletMinOrMax = Math.Min(0.0f, skyl.getSkyLineMinInRange(line, p1.X, p2.X));
                            tupletLabelPosition.Y = tupletMinOrMax - tupletLabel.PositionAndShape.BorderMarginBottom;
                            skyl.setSkyLineInRange(line, p1.X, p2.X, tupletLabelPosition.Y + tupletLabel.PositionAndShape.BorderMarginTop);
                        }
                        else if (defPlacement == PlacementEnum.Below)
                        {
                            // With a down stem the label is shifted by the note head's left
                            // border.
                            if (firstNote.NoteStem != null && firstNote.NoteStem.Direction == StemEnum.StemDown)
                            {
                                tupletLabelPosition.X += firstNote.NoteHead.PositionAndShape.BorderLeft;
                            }
                            else if (lastNote.NoteStem != null && lastNote.NoteStem.Direction == StemEnum.StemDown)
                            {
                                tupletLabelPosition.X += lastNote.NoteHead.PositionAndShape.BorderLeft;
                            }
                            p1.X = measure.PositionAndShape.RelativePosition.X + tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginLeft;
                            p2.X = measure.PositionAndShape.RelativePosition.X + tupletLabelPosition.X + tupletLabel.PositionAndShape.BorderMarginRight;
                            // Same clamp to at least 4.0 and bottom-line update as the bracket
                            // case below the staff, limited to the label's width.
                            tupletMinOrMax = Math.Max(4.0f, skyl.getBottomLineMaxInRange(line, p1.X, p2.X));
                            tupletLabelPosition.Y = tupletMinOrMax - tupletLabel.PositionAndShape.BorderMarginTop;
                            skyl.setBottomLineInRange(line, p1.X, p2.X, tupletLabelPosition.Y + tupletLabel.PositionAndShape.BorderMarginBottom);
                        }
                    }
                }

                // Label position is set once, after all branches, so the alignment change and X
                // shifts above are all included.
                tupletLabel.PositionAndShape.RelativePosition = tupletLabelPosition;
                graphicalTuplet.TupletLabel = tupletLabel;
                ((PsGraphicalMeasure)measure).Tuplets.Add(graphicalTuplet);
            }
        }

        /// <summary>
        /// Widens lyric label borders by lyricsDashWidth on each side where a hyphen joins the
        /// syllable to a neighbour in its word: right for the first syllable, left for the last,
        /// both for middle ones. For example, margins of -1 and +1 with a dash width of 0.5 become
        /// -1 and 1.5 for a first syllable. A one-syllable word takes the first branch, and entries
        /// without a word are left unchanged.
        /// </summary>
        private void calcLyricBorders(PsStaffEntry graphicalStaffEntry)
        {
            for (int i = 0, len = graphicalStaffEntry.LyricsEntries.Count; i < len; i++)
            {
                var sle = graphicalStaffEntry.LyricsEntries[i];
                if (sle.GetLyricsEntry.Word != null)
                {
                    var word = sle.GetLyricsEntry.Word;
                    var indexOf = word.Syllables.IndexOf(sle.GetLyricsEntry);
                    if (indexOf == 0)
                    {
                        sle.GraphicalLabel.PositionAndShape.BorderMarginRight = sle.GraphicalLabel.PositionAndShape.BorderMarginRight + lyricsDashWidth;
                    }
                    else if (indexOf == word.Syllables.Count - 1)
                    {
                        sle.GraphicalLabel.PositionAndShape.BorderMarginLeft = sle.GraphicalLabel.PositionAndShape.BorderMarginLeft - lyricsDashWidth;
                    }
                    else
                    {
                        sle.GraphicalLabel.PositionAndShape.BorderMarginLeft = sle.GraphicalLabel.PositionAndShape.BorderMarginLeft - lyricsDashWidth;
                        sle.GraphicalLabel.PositionAndShape.BorderMarginRight = sle.GraphicalLabel.PositionAndShape.BorderMarginRight + lyricsDashWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Places each ornament on the staff entry at Y 2.0 and recomputes the entry's bounding box
        /// after each one so it includes the ornament.
        /// </summary>
        private void calcOrnamentsBorders(PsStaffEntry graphicalStaffEntry)
        {
            for (int i = 0; i < graphicalStaffEntry.GraphicalOrnamentContainers.Count; i++)
            {
                GraphicalOrnamentContainer ornament = graphicalStaffEntry.GraphicalOrnamentContainers[i];
                // Delayed turns go after the first note: X = note's right margin minus the
                // ornament's left margin, so the ornament's left edge meets the note's right edge.
                // This reads the first note of the first voice entry, so one must exist. All other
                // ornaments sit at X 0.
                if (ornament.GetOrnamentContainer.GetOrnament==OrnamentEnum.DelayedTurn || ornament.GetOrnamentContainer.GetOrnament == OrnamentEnum.DelayedInvertedTurn) {
                    ornament.PositionAndShape.RelativePosition = new PointF_2D(graphicalStaffEntry.GraphicalVoiceEntries[0].Notes[0].PositionAndShape.BorderMarginRight - ornament.PositionAndShape.BorderMarginLeft, 2.0f);
                }
                else {
                    ornament.PositionAndShape.RelativePosition = new PointF_2D(0.0f, 2.0f);
                }
                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
            }
        }

        /// <summary>
        /// Lays out the grace notes before a staff entry, from the one nearest the main note
        /// outward. Each is placed so its right border sits GraceNoteXOffset to the left of the
        /// staff entry's current left border.
        /// </summary>
        private void calcGraceBeforeBordersAndStems(PsStaffEntry graphicalStaffEntry, bool measureHasMultipleVoices)
        {
            var pos = graphicalStaffEntry.PositionAndShape.BorderMarginLeft - rules.GraceNoteXOffset;
            // Walking the list backward places the last grace note, closest to the main note,
            // first.
            for (int i2 = graphicalStaffEntry.GraceStaffEntriesBefore.Count - 1; i2 >= 0; i2--)
            {
                var graceSle = graphicalStaffEntry.GraceStaffEntriesBefore[i2];
                // Voice entries are laid out before the bounding box is computed, so the box and
                // the BorderMarginRight used for placement reflect the final layout.
                layoutVoiceEntries(graceSle, measureHasMultipleVoices);
                graceSle.PositionAndShape.calculateBoundingBox();
                // For example, an entry left margin of -1 and an offset of 0.2 give pos -1.2; a
                // grace note with right margin 0.5 is then placed at X = -1.7.
                graceSle.PositionAndShape.RelativePosition = new PointF_2D(pos - graceSle.PositionAndShape.BorderMarginRight, 0.0f);
                // Recomputing the parent's box takes in the grace note just placed, so the next
                // pos is further left and grace notes never overlap each other.
                graphicalStaffEntry.PositionAndShape.calculateBoundingBox();
                pos = graphicalStaffEntry.PositionAndShape.BorderMarginLeft - rules.GraceNoteXOffset;
                ((PsStaffEntry)graceSle).calculateLedgerLines(rules);
            }
        }
        #endregion
    }
}
