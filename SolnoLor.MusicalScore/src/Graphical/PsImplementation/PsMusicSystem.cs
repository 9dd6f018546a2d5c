/*
 * Lays out one music system: it computes the system's bounding box from the sky and bottom lines
 * of its staff lines, positions and fills its vertical system lines, builds instrument braces and
 * group brackets, and lines up the key and rhythm instructions at the start of the system.
 * setYPositionsToVerticalLineObjectsAndCreateLines places each line made by createSystemLine
 * against its staff lines and then calls createLinesForSystemLine. That method adds the thin and
 * bold strokes and the dots in the line's own coordinates, from x 0 rightward and from y 0 down to
 * the line's height. Braces and brackets are parented to the system's bounding box. The alignment
 * passes move instructions only to the right and keep their Y.
 */
using System.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Graphical.GraphicalInstructions;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.MusicSystemElements;
using SolnoLor.RenderingCommon.Graphical.Primitives;
using System;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public class PsMusicSystem : MusicSystem
    {
        public PsMusicSystem(GraphicalMusicPage parent, int id)
            : base(parent, id)
        {
        }

        /// <summary>
        /// Sets all four borders and their margins to the same values, so the system's margin box
        /// equals its border box. The left edge is negative so the brackets sit to the left of the
        /// system origin.
        /// </summary>
        public override void calculateBorders(EngravingRules rules)
        {
            // With no staff lines there is nothing to measure, so the method returns without
            // touching the borders or setting either "have been set" flag.
            if (staffLines.Count == 0)
            {
                return;
            }


            float widthOfBrackets = calcBracketsWidth();

            boundingBox.BorderLeft = -widthOfBrackets;
            boundingBox.BorderMarginLeft = -widthOfBrackets;

            SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(rules);

            // The top comes from the first staff line's sky line and is used as returned, with no
            // offset added.
            float boundingBoxBorderTop = skyBottomLineCalculator.getSkyLineMin(staffLines[0]);

            boundingBox.BorderTop = boundingBoxBorderTop;
            boundingBox.BorderMarginTop = boundingBoxBorderTop;

            // The bottom line value of the last staff line is shifted by that staff line's Y
            // position within the system. For example, a bottom line maximum of 6 on a last staff
            // line at Y 30 gives a bottom border of 36.
            float boundingBoxBorderBottom = skyBottomLineCalculator.getBottomLineMax(staffLines.Last()) + staffLines.Last().PositionAndShape.RelativePosition.Y;
            boundingBox.BorderBottom = boundingBoxBorderBottom;
            boundingBox.BorderMarginBottom = boundingBoxBorderBottom;

            // The right border is the end of the staff lines, which start after any instrument labels.
            boundingBox.BorderRight = staffLines[0].PositionAndShape.RelativePosition.X + staffLines[0].PositionAndShape.BorderRight;
            boundingBox.BorderMarginRight = boundingBox.BorderRight;

            boundingBox.XBordersHaveBeenSet = true;
            boundingBox.YBordersHaveBeenSet = true;
        }

        /// <summary>
        /// Builds an AlroTecLine with this system as its parent and the given top and bottom
        /// measures; its vertical extent is set later by
        /// setYPositionsToVerticalLineObjectsAndCreateLines.
        /// </summary>
        protected override SystemLine createSystemLine(float xPosition, float lineWidth, SystemLinesEnum lineType,
                                                       SystemLinePosition linePosition, MusicSystem musicSystem,
                                                       GraphicalMeasure topMeasure, GraphicalMeasure bottomMeasure = null)
        {


            AlroTecLine verticalLine = new AlroTecLine(lineType, linePosition, this, topMeasure, bottomMeasure);

            return verticalLine;


        }


        /// <summary>
        /// Each system line starts at the Y of its top staff line, with a top border of 0, so its
        /// height is the value given to BorderBottom. Staff lines must already have their Y
        /// positions before this runs. createLinesForSystemLine is called only after the borders
        /// are set, and it sizes every stroke from PositionAndShape.Size.Height.
        /// </summary>
        public override void setYPositionsToVerticalLineObjectsAndCreateLines(EngravingRules rules)
        {

            int numOfVerticalMeasureLines = SystemLines.Count;

            for (int i = 0; i < numOfVerticalMeasureLines; i++)
            {
                var verticalLine = SystemLines[i];
                StaffLine staffLine = verticalLine.parentTopStaffLine;

                PointF_2D staffLinePosition = staffLine.PositionAndShape.RelativePosition;

                PointF_2D verticalLinePosition = verticalLine.PositionAndShape.RelativePosition;




                // An instrument with one staff gets a line exactly one staff tall; an instrument
                // with several staves gets a line that reaches the bottom of its lowest staff.
                if (staffLine.ParentStaff.ParentInstrument.Staves.Count == 1)
                {
                    verticalLinePosition.Y = staffLinePosition.Y;
                    // Writes the changed position back onto the line, so the new Y is applied
                    // whether or not the position object is shared.
                    verticalLine.PositionAndShape.RelativePosition = verticalLinePosition;

                    verticalLine.PositionAndShape.BorderTop = 0;

                    verticalLine.PositionAndShape.BorderBottom = rules.StaffHeight;

                    createLinesForSystemLine((AlroTecLine)verticalLine);
                }
                else
                {
                    verticalLinePosition.Y = staffLinePosition.Y;
                    verticalLine.PositionAndShape.RelativePosition = verticalLinePosition;

                    verticalLine.PositionAndShape.BorderTop = 0;

                    StaffLine bottomStaffLine = getBottomStaffLine(staffLine);

                    // The height runs from the top staff's top to the bottom staff's top plus one
                    // staff height, measured relative to the top staff. For example, with the top
                    // staff at Y 10, the bottom staff at Y 30 and a staff height of 4, the result
                    // is 30 + 4 - 10 = 24.
                    verticalLine.PositionAndShape.BorderBottom = bottomStaffLine.PositionAndShape.RelativePosition.Y + rules.StaffHeight - staffLinePosition.Y;

                    createLinesForSystemLine((AlroTecLine)verticalLine);

                }


            }



        }






        /// <summary>
        /// Aligns the key instructions first and then the rhythm instructions. Each pass only reads
        /// and moves its own kind of instruction.
        /// </summary>
        public override void alignBeginInstructions()
        {
            alignKeyInstructions();
            alignRhythmInstructions();
        }



        /// <summary>
        /// Creates the instrument brace for the start and the end specified staff line. 
        /// staffline must be consecutive. 
        /// </summary>
        /// <param name="firstStaffLine"></param>
        /// <param name="lastStaffLine"></param>
        protected override void createInstrumentBrace(StaffLine firstStaffLine, StaffLine lastStaffLine)
        {


            // The brace covers from the top of the first staff line to the bottom of the last one,
            // which is the last staff line's Y plus one staff height.
            float widthIfYWouldNotBeShiftedInEachStaveLine = rules.StaffHeight;

            PointF_2D startPosition = new PointF_2D(firstStaffLine.PositionAndShape.RelativePosition.X, firstStaffLine.PositionAndShape.RelativePosition.Y);
            PointF_2D endPosition = new PointF_2D(lastStaffLine.PositionAndShape.RelativePosition.X, lastStaffLine.PositionAndShape.RelativePosition.Y + widthIfYWouldNotBeShiftedInEachStaveLine);



            InstrumentBracket bracket = new InstrumentBracket();




            // For example, with the first staff line at Y 0, the last at Y 20 and a staff height
            // of 4, the end is at Y 24 and the height is 24.
            float bracketHeight = endPosition.Y - startPosition.Y;


            // The brace is placed to the left of the staff lines, and the offset grows with its
            // height. With a height of 24 it starts 24/15 + 0.3 = 1.9 left of the first staff
            // line's X. It is one unit wide and exactly as tall as the span.
            RectangleF_2D bracket_PositionAndSize =
                new RectangleF_2D(startPosition.X - bracketHeight / 15 - 0.3f, startPosition.Y, 1, bracketHeight);


            // The rectangle is given to the bracket to stretch and shift its shape. Parenting it
            // to the system's bounding box makes its position relative to the system.
            bracket.stretchAndShiftBracket(bracket_PositionAndSize);
            bracket.PositionAndShape.Parent = this.boundingBox;

            InstrumentBrackets.Add(bracket);


        }

        /// <summary>
        /// Spans the same range as createInstrumentBrace: from the top of the first staff line to
        /// the last staff line's Y plus one staff height. The bracket is stretched between those
        /// two points instead of being fitted to a rectangle.
        /// </summary>
        protected override void createGroupBracket(StaffLine firstStaffLine, StaffLine lastStaffLine, int recursionDepth)
        {
            float widthIfYWouldNotBeShiftedInEachStaveLine = rules.StaffHeight;


            PointF_2D startPosition = new PointF_2D(firstStaffLine.PositionAndShape.RelativePosition.X, firstStaffLine.PositionAndShape.RelativePosition.Y);
            PointF_2D endPosition = new PointF_2D(lastStaffLine.PositionAndShape.RelativePosition.X, lastStaffLine.PositionAndShape.RelativePosition.Y + widthIfYWouldNotBeShiftedInEachStaveLine);




            // The staff height is passed to the bracket's constructor as well as used for the
            // span.
            GroupBracket bracket = new GroupBracket(widthIfYWouldNotBeShiftedInEachStaveLine);


            bracket.stretchBracket(startPosition, endPosition);
            bracket.PositionAndShape.Parent = this.boundingBox;
            // The recursion depth is stored on each bracket, so brackets of nested groups can be
            // told apart after they are added to GroupBrackets.
            bracket.RecursionDepth = recursionDepth;
            GroupBrackets.Add(bracket);

        }



        protected override void createLinesForSystemLine(SystemLine systemLine)
        {

            // This cast requires every system line in this system to be a AlroTecLine.
            // createSystemLine only creates that type.
            AlroTecLine systemMeasureEndLine = (AlroTecLine)systemLine;

            SystemLinesEnum lineType = systemMeasureEndLine.lineType;


            // Every stroke runs from y 0 to the line's height, and x positions build up from 0 by
            // adding each stroke's width plus a gap. A line type with no matching case gets no
            // strokes or dots.
            switch (lineType)
            {
                case SystemLinesEnum.SingleThin:

                    PointF_2D singleThinLineStart = new PointF_2D(0, 0);
                    PointF_2D singleThinLineEnd = new PointF_2D(0, systemMeasureEndLine.PositionAndShape.Size.Height);
                    GraphicalLine singleThinLine = new GraphicalLine(singleThinLineStart, singleThinLineEnd, rules.SystemThinLineWidth);


                    systemMeasureEndLine.Lines.Add(singleThinLine);
                    break;

                case SystemLinesEnum.DoubleThin:

                    PointF_2D doubleThinLine_StartLine = new PointF_2D(0, 0);
                    PointF_2D doubleThinLine_EndLine = new PointF_2D(0, systemMeasureEndLine.PositionAndShape.Size.Height);
                    GraphicalLine doubleThinLine_Line1 = new GraphicalLine(doubleThinLine_StartLine, doubleThinLine_EndLine, rules.SystemThinLineWidth);
                    systemMeasureEndLine.Lines.Add(doubleThinLine_Line1);

                    // The second thin line starts one thin width plus the line gap to the right.
                    // For example, a width of 0.1 and a gap of 0.4 place it at x 0.5.
                    float secondDoubleThinLineXPosition = rules.SystemThinLineWidth +
                                                          rules.DistanceBetweenVerticalSystemLines;

                    doubleThinLine_StartLine = new PointF_2D(secondDoubleThinLineXPosition, 0);
                    doubleThinLine_EndLine = new PointF_2D(secondDoubleThinLineXPosition,
                        systemMeasureEndLine.PositionAndShape.Size.Height);

                    doubleThinLine_Line1 = new GraphicalLine(doubleThinLine_StartLine, doubleThinLine_EndLine, rules.SystemThinLineWidth);
                    systemMeasureEndLine.Lines.Add(doubleThinLine_Line1);



                    break;

                case SystemLinesEnum.ThinBold:

                    PointF_2D thinBoldThinLineStart = new PointF_2D(0, 0);
                    PointF_2D thinBoldThinLineEnd = new PointF_2D(0, systemMeasureEndLine.PositionAndShape.Size.Height);
                    GraphicalLine thinBoldThinLine =
                        new GraphicalLine(thinBoldThinLineStart, thinBoldThinLineEnd, rules.SystemThinLineWidth);

                    systemMeasureEndLine.Lines.Add(thinBoldThinLine);

                    // The bold line is offset by the thin line's width plus the gap, the same
                    // spacing DoubleThin uses.
                    float boldthinXPosition = rules.SystemThinLineWidth + rules.DistanceBetweenVerticalSystemLines;

                    PointF_2D thinBold_BoldLineStart = new PointF_2D(boldthinXPosition, 0);
                    PointF_2D thinBold_BoldLineEnd = new PointF_2D(boldthinXPosition,
                        systemMeasureEndLine.PositionAndShape.Size.Height);

                    GraphicalLine thinBoldBoldLine =
                        new GraphicalLine(thinBold_BoldLineStart, thinBold_BoldLineEnd, rules.SystemBoldLineWidth);

                    systemMeasureEndLine.Lines.Add(thinBoldBoldLine);


                    break;

                // The bold line comes first at x 0, and the thin line follows at the bold width
                // plus the gap. The dots go to the right of the thin line.
                case SystemLinesEnum.BoldThinDots:
                    PointF_2D boldThinLine_BoldLineStart = new PointF_2D(0, 0);
                    PointF_2D boldThinLine_BoldLineEnd = new PointF_2D(0, systemMeasureEndLine.PositionAndShape.Size.Height);

                    GraphicalLine boldThinBold1 =
                        new GraphicalLine(boldThinLine_BoldLineStart, boldThinLine_BoldLineEnd, rules.SystemBoldLineWidth);

                    systemMeasureEndLine.Lines.Add(boldThinBold1);

                    //second line

                    float boldThinXPosition = rules.SystemBoldLineWidth + rules.DistanceBetweenVerticalSystemLines;

                    boldThinLine_BoldLineStart = new PointF_2D(boldThinXPosition, 0);
                    boldThinLine_BoldLineEnd = new PointF_2D(boldThinXPosition, systemMeasureEndLine.PositionAndShape.Size.Height);



                    GraphicalLine boldThinBold2 =
                        new GraphicalLine(boldThinLine_BoldLineStart, boldThinLine_BoldLineEnd, rules.SystemThinLineWidth);

                    systemMeasureEndLine.Lines.Add(boldThinBold2);



                    //Dots
                    boldThinXPosition += rules.SystemThinLineWidth +
                                  rules.DistanceBetweenDotAndLine;

                    // The first pair of dots is at y 1.5 and 2.5, measured from the top of the
                    // line.
                    systemMeasureEndLine.addDot(new PointF_2D(boldThinXPosition, 3 - 1.5f));
                    systemMeasureEndLine.addDot(new PointF_2D(boldThinXPosition, 3 - 0.5f));

                    //add second pair of dots if we have grand staff
                    if (systemMeasureEndLine.parentTopStaffLine.ParentStaff.ParentInstrument.Staves.Count > 1)
                    {
                        systemMeasureEndLine.addDot(new PointF_2D(boldThinXPosition, systemMeasureEndLine.PositionAndShape.Size.Height - 2.5f));
                        systemMeasureEndLine.addDot(new PointF_2D(boldThinXPosition, systemMeasureEndLine.PositionAndShape.Size.Height - 1.5f));
                    }





                    break;

                // The order is reversed here: dots at x 0, then the thin line after one dot width
                // plus the dot-to-line distance, then the bold line after the thin width plus the
                // line gap.
                case SystemLinesEnum.DotsThinBold:

                    float xPositionStart = 0;

                    systemMeasureEndLine.addDot(new PointF_2D(xPositionStart, 3 - 1.5f));
                    systemMeasureEndLine.addDot(new PointF_2D(xPositionStart, 3 - 0.5f));

                    //add second pair of dots if we have grand staff
                    if (systemMeasureEndLine.parentTopStaffLine.ParentStaff.ParentInstrument.Staves.Count > 1)
                    {
                        systemMeasureEndLine.addDot(new PointF_2D(xPositionStart, systemMeasureEndLine.PositionAndShape.Size.Height - 2.5f));
                        systemMeasureEndLine.addDot(new PointF_2D(xPositionStart, systemMeasureEndLine.PositionAndShape.Size.Height - 1.5f));
                    }



                    xPositionStart += rules.SystemDotWidth +
                                      rules.DistanceBetweenDotAndLine;



                    PointF_2D dotsThinBold_ThinLineStart = new PointF_2D(xPositionStart, 0);
                    PointF_2D dotsThinBold_ThinLineEnd = new PointF_2D(xPositionStart, systemMeasureEndLine.PositionAndShape.Size.Height);

                    GraphicalLine dotsThinBold_ThinLine =
                        new GraphicalLine(dotsThinBold_ThinLineStart, dotsThinBold_ThinLineEnd, rules.SystemThinLineWidth);

                    systemMeasureEndLine.Lines.Add(dotsThinBold_ThinLine);

                    xPositionStart += rules.SystemThinLineWidth + rules.DistanceBetweenVerticalSystemLines;

                    PointF_2D dotsThinBold_BoldLineStart = new PointF_2D(xPositionStart, 0);
                    PointF_2D dotsThinBold_BoldLineEnd = new PointF_2D(xPositionStart, systemMeasureEndLine.PositionAndShape.Size.Height);

                    GraphicalLine dotsThinBold_BoldLine =
                        new GraphicalLine(dotsThinBold_BoldLineStart, dotsThinBold_BoldLineEnd, rules.SystemBoldLineWidth);

                    systemMeasureEndLine.Lines.Add(dotsThinBold_BoldLine);

                    break;

                case SystemLinesEnum.DotsBoldBoldDots:

                    // The layout is symmetric: dots at x 0, two bold lines, then a second set of
                    // dots after the second bold line. All dot sets use the same y rules as the
                    // other cases.
                    float xPositionStart1 = 0;

                    systemMeasureEndLine.addDot(new PointF_2D(0, 3 - 1.5f));
                    systemMeasureEndLine.addDot(new PointF_2D(0, 3 - 0.5f));

                    //add second pair of dots if we have grand staff
                    if (systemMeasureEndLine.parentTopStaffLine.ParentStaff.ParentInstrument.Staves.Count > 1)
                    {
                        systemMeasureEndLine.addDot(new PointF_2D(xPositionStart1, systemMeasureEndLine.PositionAndShape.Size.Height - 2.5f));
                        systemMeasureEndLine.addDot(new PointF_2D(xPositionStart1, systemMeasureEndLine.PositionAndShape.Size.Height - 1.5f));
                    }



                    xPositionStart1 += rules.SystemDotWidth +
                                      rules.DistanceBetweenDotAndLine;



                    // These two points are the top and bottom ends of the first bold line, not
                    // dots.
                    PointF_2D dotsBoldBoldDots_Dot1 = new PointF_2D(xPositionStart1, 0);
                    PointF_2D dotsBoldBoldDots_Dot2 = new PointF_2D(xPositionStart1, systemMeasureEndLine.PositionAndShape.Size.Height);

                    GraphicalLine dotsBoldBoldDots_Dot =
                        new GraphicalLine(dotsBoldBoldDots_Dot1, dotsBoldBoldDots_Dot2, rules.SystemBoldLineWidth);

                    systemMeasureEndLine.Lines.Add(dotsBoldBoldDots_Dot);

                    xPositionStart1 += rules.SystemBoldLineWidth + rules.DistanceBetweenVerticalSystemLines;

                    dotsBoldBoldDots_Dot1 = new PointF_2D(xPositionStart1, 0);
                    dotsBoldBoldDots_Dot2 = new PointF_2D(xPositionStart1, systemMeasureEndLine.PositionAndShape.Size.Height);

                    dotsBoldBoldDots_Dot =
                        new GraphicalLine(dotsBoldBoldDots_Dot1, dotsBoldBoldDots_Dot2, rules.SystemBoldLineWidth);

                    systemMeasureEndLine.Lines.Add(dotsBoldBoldDots_Dot);



                    // The second set of dots is placed after the second bold line's width plus the
                    // dot-to-line distance.
                    xPositionStart1 += rules.SystemBoldLineWidth + rules.DistanceBetweenDotAndLine;
                    systemMeasureEndLine.addDot(new PointF_2D(xPositionStart1, 3 - 1.5f));
                    systemMeasureEndLine.addDot(new PointF_2D(xPositionStart1, 3 - 0.5f));


                    //add second pair of dots if we have grand staff
                    if (systemMeasureEndLine.parentTopStaffLine.ParentStaff.ParentInstrument.Staves.Count > 1)
                    {
                        systemMeasureEndLine.addDot(new PointF_2D(xPositionStart1, systemMeasureEndLine.PositionAndShape.Size.Height - 2.5f));
                        systemMeasureEndLine.addDot(new PointF_2D(xPositionStart1, systemMeasureEndLine.PositionAndShape.Size.Height - 1.5f));
                    }



                    break;
            }






        }




        /// <summary>
        /// Works on the last instruction of the first instruction entry in each staff line's first
        /// measure. It only acts when that instruction is a GraphicalRhythmInstruction. Every staff
        /// line needs at least one measure, and every non-null entry needs at least one
        /// instruction, because Last() throws on an empty list.
        /// </summary>
        private void alignRhythmInstructions()
        {
            // If no staff line has a rhythm instruction, the maximum stays at float.MinValue and
            // the second pass moves nothing.
            float maxRhythmXPosition = float.MinValue;

            for (int i = 0; i < StaffLines.Count; i++)
            {
                StaffLine staffLine = StaffLines[i];

                GraphicalStaffEntry firstInstructionStaffEntry = staffLine.Measures[0].firstInstructionStaffEntry;

                if (firstInstructionStaffEntry == null) continue;


                if (firstInstructionStaffEntry.GraphicalInstructions.Last() is GraphicalRhythmInstruction &&
                   firstInstructionStaffEntry.GraphicalInstructions.Last().PositionAndShape.RelativePosition.X > maxRhythmXPosition)
                {

                    maxRhythmXPosition = firstInstructionStaffEntry.GraphicalInstructions.Last().PositionAndShape.RelativePosition.X;
                }
            }


            // Moves each rhythm instruction that is left of the maximum over to the maximum X and
            // keeps its Y, so all of them end up in one column. For example, X values 5, 7 and 6
            // all become 7.
            for (int i = 0; i < StaffLines.Count; i++)
            {
                StaffLine staffLine = StaffLines[i];

                GraphicalStaffEntry firstInstructionStaffEntry = staffLine.Measures[0].firstInstructionStaffEntry;


                if (firstInstructionStaffEntry == null) continue;


                if (firstInstructionStaffEntry.GraphicalInstructions.Last() is GraphicalRhythmInstruction &&
               firstInstructionStaffEntry.GraphicalInstructions.Last().PositionAndShape.RelativePosition.X < maxRhythmXPosition)
                {
                    firstInstructionStaffEntry.GraphicalInstructions.Last().PositionAndShape.RelativePosition = new PointF_2D(maxRhythmXPosition,
                        firstInstructionStaffEntry.GraphicalInstructions.Last().PositionAndShape.RelativePosition.Y);

                }
            }


        }


        /// <summary>
        /// Looks only at the second instruction, at index 1, of the first instruction entry in each
        /// staff line's first measure. The Count &gt; 1 check keeps the index in range, and entries
        /// whose second instruction is not a GraphicalKeyInstruction are skipped.
        /// </summary>
        private void alignKeyInstructions()
        {
            float maxKeyXPosition = float.MinValue;

            for (int i = 0; i < StaffLines.Count; i++)
            {
                StaffLine staffLine = StaffLines[i];

                GraphicalStaffEntry firstInstructionStaffEntry = staffLine.Measures[0].firstInstructionStaffEntry;


                if (firstInstructionStaffEntry == null) continue;

                if (firstInstructionStaffEntry.GraphicalInstructions.Count > 1 &&
                    firstInstructionStaffEntry.GraphicalInstructions[1] is GraphicalKeyInstruction)
                {

                    // Math.Max keeps the rightmost key X seen so far. If no key instruction is
                    // found, the value stays at float.MinValue.
                    maxKeyXPosition = Math.Max(maxKeyXPosition,
                                               firstInstructionStaffEntry.GraphicalInstructions[1].PositionAndShape
                                                       .RelativePosition.X);
                }
            }


            // Shifts each key instruction that is left of the maximum to the maximum X and keeps
            // its Y. Instructions are never moved left.
            for (int i = 0; i < StaffLines.Count; i++)
            {
                StaffLine staffLine = StaffLines[i];

                GraphicalStaffEntry firstInstructionStaffEntry = staffLine.Measures[0].firstInstructionStaffEntry;


                if (firstInstructionStaffEntry == null) continue;

                if (firstInstructionStaffEntry.GraphicalInstructions.Count > 1 &&
                    firstInstructionStaffEntry.GraphicalInstructions[1] is GraphicalKeyInstruction &&
                   firstInstructionStaffEntry.GraphicalInstructions[1].PositionAndShape.RelativePosition.X < maxKeyXPosition)
                {
                    firstInstructionStaffEntry.GraphicalInstructions[1].PositionAndShape.RelativePosition = new PointF_2D(maxKeyXPosition,
                        firstInstructionStaffEntry.GraphicalInstructions[1].PositionAndShape.RelativePosition.Y);

                }
            }


        }

    }
}
