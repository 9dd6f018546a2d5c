/*
 * Builds the drawable pieces of a metronome mark and lines them up left to right in one bounding
 * box. The constructor sets up the box and a shared "=" label, then lays out a small note for the
 * reference length followed by either "=" and the BPM text or "=" and a second note. createNote
 * places each note's dots and asks the stored StemCalculator for the stem.
 */
using SolnoLor.Common.DataObjects;

using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.VoiceData.Expressions;

using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;

using System.Collections.Generic;

namespace MusicalScore.Graphical.Expressions
{
    /// <summary>
    /// Represents a "metronome mark", which is "a direction to a performer
    /// to play a certain duration of notes at a certain tempo.  For example, a
    /// metronome mark might instruct the performer to play quarter notes at 100
    /// BPM, or have "eighth=160" to indicate "Play eighth notes at 160 beats
    /// per minute".
    /// </summary>

    public class GraphicalMetronomeMark : AbstractGraphicalExpression
    {
        public List<GraphicalObject> graphicalObjects { get; private set; }
        /// <summary>
        /// The single "=" label; the BPM and previous-length branches exclude each other, so it is
        /// added at most once.
        /// </summary>
        GraphicalSheetLabel CompareSign;
        StemCalculator stemCalculator;
        const float fontHeight = 1.5f;

        public GraphicalMetronomeMark(VoiceData.Expressions.MetronomeMark parent, StemCalculator stemCalculator) :base()
        {
            this.Parent = parent;
            this.stemCalculator = stemCalculator;
            // Created before any label or note because each of them receives this box as an
            // argument.
            this.boundingBox = new BoundingBox(parent, null, false);
            graphicalObjects = new List<GraphicalObject>();
            CompareSign = new GraphicalSheetLabel(new SolnoLor.RenderingCommon.Label("=", SolnoLor.Common.Enums.TextAlignment.LEFT_BOTTOM, SolnoLor.Common.Enums.Fonts.SansSerif),fontHeight,SolnoLor.Common.Enums.TextAlignment.LEFT_BOTTOM, boundingBox);
            CompareSign.setLabelPositionAndShapeBorders();
            // Runs last so boundingBox, CompareSign and stemCalculator are all in place before
            // notes and labels are built.
            createAndlayoutSymbols();

        }
        public MusicalScore.VoiceData.Expressions.MetronomeMark Parent { get; private set; }

        private void createAndlayoutSymbols()
        {
            if (Parent?.RefLength != null)
            {
                PsGraphicalNote note = createNote(Parent.RefLength);
                graphicalObjects.Add(note);
            }
            // A BPM string takes precedence: "quarter = 120" gives note, "=", text; only without
            // text does a previous reference length give note, "=", note.
            if (Parent?.RefBpmString != null)
            {
                graphicalObjects.Add(CompareSign);
                GraphicalSheetLabel text = new GraphicalSheetLabel(new SolnoLor.RenderingCommon.Label(Parent.RefBpmString, SolnoLor.Common.Enums.TextAlignment.LEFT_BOTTOM, SolnoLor.Common.Enums.Fonts.SansSerif),
                                                                        fontHeight,
                                                                        SolnoLor.Common.Enums.TextAlignment.LEFT_BOTTOM, boundingBox);
                text.setLabelPositionAndShapeBorders();
                graphicalObjects.Add(text);

            }
            else if (Parent?.PrevRefLength != null)
            {
                graphicalObjects.Add(CompareSign);
                PsGraphicalNote note = createNote(Parent.PrevRefLength);
                graphicalObjects.Add(note);
            }

            // X cursor: each piece is shifted so its left border sits on the cursor, then the
            // cursor moves past its right border plus a 0.3 gap. Example: left margin -0.2 and
            // right margin 0.5 put the piece at 0.2 and the next cursor at 1.0; Y is kept.
            float posInLine = 0;
            foreach (GraphicalObject o in graphicalObjects)
            {
                posInLine += -o.PositionAndShape.BorderMarginLeft;
                o.PositionAndShape.RelativePosition = new PointF_2D(posInLine, o.PositionAndShape.RelativePosition.Y);
                posInLine += o.PositionAndShape.BorderMarginRight + 0.3f;
            }
            // Recomputed from the placed pieces, then 0.3 of extra space is added below.
            boundingBox.calculateBoundingBox();
            boundingBox.BorderMarginBottom += 0.3f;
        }

        private PsGraphicalNote createNote(Fraction length)
        {
            const float noteSize = 0.7f;
            PsGraphicalNote note = new PsGraphicalNote(length, boundingBox, noteSize);

            // Dot k sits at the head's right margin times (1 + 0.5k): the first at 1.5 times, the
            // second at 2.0 times, all at y 0.
            int i = 1;
            if (note.Dots != null)
            {
                foreach (Dot d in note.Dots)
                {
                    d.PositionAndShape.RelativePosition = new PointF_2D(note.NoteHead.PositionAndShape.BorderMarginRight * (1 + 0.5f * i), 0f);
                    i++;
                }
            }
            if (note.NoteStem != null)
            {
                // Start and tip come from the calculator for the stem's own direction; the tip
                // uses the same 0.7 size as the note.
                PointF_2D stemStart = stemCalculator.computeStemStartPositionSingleNote(note, note.NoteStem.Direction);
                PointF_2D stemTip = stemCalculator.computeIdealStemTipSingleNote(note, note.NoteStem.Direction, noteSize);

                note.NoteStem.updateStem(stemStart, stemTip);
            }
            // The note is raised slightly and its box recomputed so the layout loop sees its final
            // margins.
            note.PositionAndShape.RelativePosition = new PointF_2D(0, 0.15f);
            note.PositionAndShape.calculateBoundingBox();
            return note;
        }
    }

}
