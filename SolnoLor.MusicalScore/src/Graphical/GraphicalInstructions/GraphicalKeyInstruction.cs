using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical.GraphicalInstructions
{
    /// <summary>
    /// A key signature: its sharps or flats side by side, preceded by naturals that cancel the
    /// signs of the previous key which the new key no longer has.
    /// </summary>
    public class GraphicalKeyInstruction : AbstractGraphicalInstruction
    {
        /// <summary>
        /// Y of the n-th sharp and flat on a G clef staff, in staff spaces from the top line.
        /// </summary>
        private static readonly float[] sharpPositions = { 0, 1.5f, -0.5f, 1, 2.5f, 0.5f, 2 };
        private static readonly float[] flatPositions = { 2, 0.5f, 2.5f, 1, 3, 1.5f, 3.5f };

        private readonly List<float> accidentalPositions = new List<float>();

        public GraphicalKeyInstruction(KeyInstruction keyInstruction, GraphicalStaffEntry parent) : base(parent)
        {
            KeyInstruction = keyInstruction;
            boundingBox = new BoundingBox(this, parent.PositionAndShape);
        }

        public KeyInstruction KeyInstruction { get; }
        public List<Accidental> Accidentals { get; } = new List<Accidental>();

        /// <summary>
        /// Creates the accidentals left to right, each one its margin width plus the given
        /// distance after the previous one; the natural signs come first.
        /// </summary>
        public void createAccidentalsForKeyInstruction(float betweenKeySymbolsDistance, KeyInstruction previousKey,
            float distanceBetweenNaturalAndSymbolWhenCancelling, bool fromNeutralKey)
        {
            float x = 0;
            int key = KeyInstruction.Key;
            if (!fromNeutralKey && !(previousKey is null))
            {
                int previous = previousKey.Key;
                int keep = Math.Sign(previous) == Math.Sign(key) ? Math.Min(Math.Abs(previous), Math.Abs(key)) : 0;
                for (int i = keep; i < Math.Abs(previous); i++)
                    x = addAccidental(AccEnum.NATURAL, previous > 0 ? sharpPositions[i % 7] : flatPositions[i % 7], x, betweenKeySymbolsDistance);
                if (Math.Abs(previous) > keep && key != 0)
                    x += distanceBetweenNaturalAndSymbolWhenCancelling;
            }
            for (int i = 0; i < Math.Abs(key); i++)
                x = addAccidental(key > 0 ? AccEnum.SHARP : AccEnum.FLAT, key > 0 ? sharpPositions[i % 7] : flatPositions[i % 7], x, betweenKeySymbolsDistance);
            boundingBox.calculateBoundingBox();
        }

        private float addAccidental(AccEnum sign, float y, float x, float distance)
        {
            Accidental accidental = new Accidental(sign, boundingBox);
            accidental.PositionAndShape.RelativePosition = new PointF_2D(x - accidental.PositionAndShape.BorderMarginLeft, y);
            Accidentals.Add(accidental);
            accidentalPositions.Add(y);
            return x + accidental.PositionAndShape.MarginSize.Width + distance;
        }

        /// <summary>
        /// Places the key at x and moves its signs to the lines of the given clef: one staff space
        /// lower on an F clef, half a space lower on a C clef.
        /// </summary>
        public void setRelativePosition(float xPosition, ClefInstruction clef)
        {
            float clefOffset = clef is null || clef.ClefType == ClefEnum.G ? 0 : clef.ClefType == ClefEnum.F ? 1 : 0.5f;
            for (int i = 0; i < Accidentals.Count; i++)
            {
                BoundingBox box = Accidentals[i].PositionAndShape;
                box.RelativePosition = new PointF_2D(box.RelativePosition.X, accidentalPositions[i] + clefOffset);
            }
            boundingBox.RelativePosition = new PointF_2D(xPosition, 0);
            boundingBox.calculateBoundingBox();
        }
    }
}
