/*
 * Aligns labels and dynamics vertically on a staff line and places measure-number labels, using a
 * SkyBottomLineCalculator to read and update the staff line's skyline (for Above) and bottom line
 * (for Below). alignLabelsVertically gives a group of labels one shared Y and then writes a level
 * into the matching line over their X range. optimizeDynamicExpressionsYPositionsPerStaffline
 * groups neighbouring dynamic expressions that share a placement and passes each group to
 * setDynamicsOnEqualYPosition, which moves them all to the most extreme Y and updates the sky or
 * bottom line. calculateSingleMeasureNumberPlacement builds a label, places it on the skyline, and
 * adds it to the system's list. Each method makes its own calculator, so the only state they share
 * is the staff line's sky and bottom lines, which each call raises for the calls that follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.Primitives;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.Graphical.MusicSystemElements;
using SolnoLor.MusicalScore.Graphical.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.Common.Enums;
using SolnoLor.Common.DataObjects;
using System.Globalization;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using Tuple = System.Tuple;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
	public partial class PsSheetCalculator : MusicSheetCalculator
	{
		/// <summary>
		/// Aligns the labels on the argumented stafflines vertically to the 
		/// given placement (above/below).
		/// </summary>
		/// <param name="staffLine"></param>
		/// <param name="labels"></param>
		/// <param name="placement"></param>
		private void alignLabelsVertically(StaffLine staffLine, List<GraphicalSheetLabel> labels, PlacementEnum placement)
		{
			// A new calculator is built from the rules on each call; results persist only through
			// the staff line it modifies.
			SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules);
			float startYPosition;
			if (placement == PlacementEnum.Below)
			{
				// For Below, sorting by descending Y puts the label with the largest Y at index 0,
				// so every label takes that Y. For Above, the smallest Y is used. An empty list
				// throws here, so callers must pass at least one label.
				labels = labels.OrderByDescending(x => x.PositionAndShape.RelativePosition.Y).ToList();
				startYPosition = labels[0].PositionAndShape.RelativePosition.Y;
			}
			else
			{
				labels = labels.OrderBy(x => x.PositionAndShape.RelativePosition.Y).ToList();
				startYPosition = labels[0].PositionAndShape.RelativePosition.Y;
			}
			// set all labels to the same y-position:
			for (int i = 0; i < labels.Count; i++)
				labels[i].PositionAndShape.RelativePosition = new PointF_2D(labels[i].PositionAndShape.RelativePosition.X, startYPosition);


			// sort labels by x position:
			labels = labels.OrderBy(x => x.PositionAndShape.RelativePosition.X).ToList();

			// calculate startx and end y overall:
			float start = labels[0].PositionAndShape.RelativePosition.X;
			// The right end of the range adds BorderMarginRight to the last X.
			float end = labels[labels.Count - 1].PositionAndShape.RelativePosition.X + labels[labels.Count - 1].PositionAndShape.BorderMarginRight;

			// For Below this is the bottom line's maximum over [start, end], and for Above it is
			// the skyline's minimum. The labels keep startYPosition. Only the sky or bottom line
			// is moved, to placementPoint plus the margin of labels[0], which after the X sort is
			// the leftmost label. Example: labels at X 2, 5 and 9, where the last has
			// BorderMarginRight 1.5, give the range [2, 10.5].
			float placementPoint;
			// calculate placement point. the maximum y boundary of all symbols considering this x-interval:
			if (placement == PlacementEnum.Below)
				placementPoint = skyBottomLineCalculator.getBottomLineMaxInRange(staffLine, start, end);
			else
				placementPoint = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, start, end);

			// set all expressions to the yPosition
			if (placement == PlacementEnum.Below)
				skyBottomLineCalculator.setBottomLineInRange(staffLine, start, end, labels[0].PositionAndShape.BorderMarginBottom + placementPoint);
			else
				skyBottomLineCalculator.setSkyLineInRange(staffLine, start, end, labels[0].PositionAndShape.BorderMarginTop + placementPoint);
		}


		/// <summary>
		/// Iterates though all dynamic expressions in the given staffline and determines
		/// which of them have to be set to equal y-positions. consider placement and continuous/instantanious expressions.
		/// </summary>
		/// <param name="staffLine"></param>
		private void optimizeDynamicExpressionsYPositionsPerStaffline(PsStaffLine staffLine)
		{
			// 0. iterate through all dynamic expression in the stafflines.
			for (int i = 0; i < staffLine.AbstractExpressions.Count; i++)
			{
				// Every expression is taken as the seed of a group in turn. Expressions already
				// grouped are not skipped, so one expression can sit in several groups, and later
				// groups realign it again.
				AbstractGraphicalExpression observedExpression = staffLine.AbstractExpressions[i];
				int lower = 0;
				int upper = 0;
				// Only dynamics start a group, and the last expression is excluded because no
				// later partner can follow it.
				if ((observedExpression is GraphicalInstantaniousDynamicExpression || observedExpression is GraphicalContinuousDynamicExpression)
					&& i < staffLine.AbstractExpressions.Count - 1)
				{
					// 1. collect expressions with same placement (above or below).
					List<AbstractGraphicalExpression> expressionsToBeAligned = new List<AbstractGraphicalExpression>();
					// 1.1 collect adjacent ones (defined by X position via lower and upper). 
					// Adjacent is defined by me, but not very hard: if there is one expression between a and b, but a is at the beginning of measure 1
					// and b is at the end of measure 3, they are not considered adjacent. if a is at measure 3 or 2, they are though.
					expressionsToBeAligned.Add(observedExpression);
					// If the seed has NotToBeRemoved set, lower and upper stay 0 and the placement
					// stays Above, so the search is anchored at measure index 0.
					PlacementEnum placementOfVisibleExpressions = PlacementEnum.Above;
					if (observedExpression is GraphicalInstantaniousDynamicExpression)
					{
						GraphicalInstantaniousDynamicExpression instantaniousDynamic = (GraphicalInstantaniousDynamicExpression)observedExpression;
						if (!instantaniousDynamic.NotToBeRemoved)
						{
							// List.IndexOf returns -1 when the measure is not in this staff line,
							// and the distance checks below then work from -1.
							lower = staffLine.Measures.IndexOf(instantaniousDynamic.Measure);
							upper = staffLine.Measures.IndexOf(instantaniousDynamic.Measure);
							placementOfVisibleExpressions = instantaniousDynamic.GetInstantaniousDynamic.Placement;
						}
					}
					else
					{
						GraphicalContinuousDynamicExpression continuousDynamic = (GraphicalContinuousDynamicExpression)observedExpression;
						if (!continuousDynamic.NotToBeRemoved)
						{
							// A continuous dynamic covers a range of measures, so lower and upper
							// can differ here, unlike the instantaneous case.
							lower = staffLine.Measures.IndexOf(continuousDynamic.StartMeasure);
							upper = staffLine.Measures.IndexOf(continuousDynamic.EndMeasure);
							placementOfVisibleExpressions = continuousDynamic.ContinuousDynamic.Placement;
						}
					}

					// The window moves as members join. An accepted expression resets lower and
					// upper to its own start index. Example: seed in measure 2, then expressions
					// in 3, 5 and 4: 3 joins (window 3..3), 5 is rejected because |5-3| is 2, and
					// 4 joins.
					for (int j = i + 1; j < staffLine.AbstractExpressions.Count; j++)
					{
						AbstractGraphicalExpression otherExpression = staffLine.AbstractExpressions[j];
						// An expression with NotToBeRemoved set is skipped and never grouped.
						int currentX = 0;
						// Types other than the two dynamics leave currentX at 0, but the type test
						// in the adjacency condition keeps them out of the group.
						if (otherExpression is GraphicalInstantaniousDynamicExpression)
						{
							GraphicalInstantaniousDynamicExpression instantaniousDynamic = (GraphicalInstantaniousDynamicExpression)otherExpression;
							if (!instantaniousDynamic.NotToBeRemoved)
								currentX = staffLine.Measures.IndexOf(instantaniousDynamic.Measure);
							else
								continue;
						}
						else if (otherExpression is GraphicalContinuousDynamicExpression)
						{
							GraphicalContinuousDynamicExpression continuousDynamic = (GraphicalContinuousDynamicExpression)otherExpression;
							if (!continuousDynamic.NotToBeRemoved)
								currentX = staffLine.Measures.IndexOf(continuousDynamic.StartMeasure);
							else
								continue;
						} // ignore other types.

						// if this x is more than one measure away from lower and upper it is not adjacent.
						if ((Math.Abs(currentX - lower) <= 1 || Math.Abs(currentX - upper) <= 1) && (otherExpression is GraphicalInstantaniousDynamicExpression || otherExpression is GraphicalContinuousDynamicExpression))
						{
							// otherwise: do the placements match?
							if (otherExpression is GraphicalInstantaniousDynamicExpression)
							{
								// A neighbour with a different placement is skipped and does not
								// move the window, so later expressions are still measured against
								// the last accepted one.
								GraphicalInstantaniousDynamicExpression instantaniousDynamic = (GraphicalInstantaniousDynamicExpression)otherExpression;
								if (instantaniousDynamic.GetInstantaniousDynamic.Placement == placementOfVisibleExpressions)
								{
									expressionsToBeAligned.Add(otherExpression);
									lower = currentX;
									upper = currentX;
								}
							}
							else
							{
								GraphicalContinuousDynamicExpression continuousDynamic = (GraphicalContinuousDynamicExpression)otherExpression;
								if (continuousDynamic.ContinuousDynamic.Placement == placementOfVisibleExpressions)
								{
									expressionsToBeAligned.Add(otherExpression);
									lower = currentX;
									upper = currentX;
								}
							}
						}
					}
					// A group of only the seed needs no alignment.
					if (expressionsToBeAligned.Count > 1)
					{
						setDynamicsOnEqualYPosition(staffLine, expressionsToBeAligned, placementOfVisibleExpressions);
					}
					expressionsToBeAligned.Clear();
				}
			}
		}

		/// <summary>
		/// this methods sets the y positions of expressions in argumented stafflines to
		/// fit to a given list of expressions. there may be dynamics in between.
		/// </summary>
		/// <param name="staffLine"></param>
		/// <param name="expressions"></param>
		/// <param name="placement"></param>
		private void setDynamicsOnEqualYPosition(StaffLine staffLine, List<AbstractGraphicalExpression> expressions, PlacementEnum placement)
		{
			// Because yPosition starts at 0, the shared Y is never above 0 for Above (Min) and
			// never below 0 for Below (Max). Example: Above with Ys -3 and -1.5 gives -3, and
			// Below with 2 and 4 gives 4, while Below with only -1 gives 0.
			float yPosition = 0f;
			SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules);

			for (int i = 0; i < expressions.Count; i++)
			{
				if (expressions[i] is GraphicalInstantaniousDynamicExpression)
				{
					GraphicalInstantaniousDynamicExpression dynamicExpression = (GraphicalInstantaniousDynamicExpression)expressions[i];
					if (placement == PlacementEnum.Above)
						yPosition = Math.Min(yPosition, dynamicExpression.PositionAndShape.RelativePosition.Y);
					else 
						yPosition = Math.Max(yPosition, dynamicExpression.PositionAndShape.RelativePosition.Y);
				}
				else if (expressions[i] is GraphicalContinuousDynamicExpression)
				{
					GraphicalContinuousDynamicExpression dynamicExpression = (GraphicalContinuousDynamicExpression)expressions[i];
					// A verbal continuous dynamic is measured by its text label, not by lines.
					if (dynamicExpression.IsVerbal)
					{
						if (placement == PlacementEnum.Above)
							yPosition = Math.Min(yPosition, dynamicExpression.GetGraphicalLabel.PositionAndShape.RelativePosition.Y);
						else
							yPosition = Math.Max(yPosition, dynamicExpression.GetGraphicalLabel.PositionAndShape.RelativePosition.Y);
					}
					else
					{
						// A crescendo is measured at its first line's start point, and any other
						// non-verbal type at that line's end point.
						if (dynamicExpression.ContinuousDynamic.DynamicType == ContDynamicEnum.crescendo)
						{
							if (placement == PlacementEnum.Above)
								yPosition = Math.Min(yPosition, dynamicExpression.Lines[0].Start.Y);
							else
								yPosition = Math.Max(yPosition, dynamicExpression.Lines[0].Start.Y);
						}
						else
						{
							if (placement == PlacementEnum.Above)
								yPosition = Math.Min(yPosition, dynamicExpression.Lines[0].End.Y);
							else
								yPosition = Math.Max(yPosition, dynamicExpression.Lines[0].End.Y);
						}
					}
				}
			}

			// Second pass: every member is moved to the shared Y. The extreme value must be
			// complete first, so the two passes cannot be merged.
			for (int i = 0; i < expressions.Count; i++)
			{
				if (expressions[i] is GraphicalInstantaniousDynamicExpression)
				{
					GraphicalInstantaniousDynamicExpression dynamicExpression = (GraphicalInstantaniousDynamicExpression)expressions[i];
					// left and right depend only on X, which does not change here, so the same
					// range applies after the Y is moved.
					float left = dynamicExpression.PositionAndShape.RelativePosition.X + dynamicExpression.PositionAndShape.BorderMarginLeft;
					float right = dynamicExpression.PositionAndShape.RelativePosition.X + dynamicExpression.PositionAndShape.BorderMarginRight;
					dynamicExpression.PositionAndShape.RelativePosition = new PointF_2D(dynamicExpression.PositionAndShape.RelativePosition.X, yPosition);
					if (placement == PlacementEnum.Above)
						skyBottomLineCalculator.setSkyLineInRange(staffLine, left, right, yPosition + dynamicExpression.PositionAndShape.BorderMarginTop);
					else if (placement == PlacementEnum.Below)
						skyBottomLineCalculator.setBottomLineInRange(staffLine, left, right, yPosition + dynamicExpression.PositionAndShape.BorderMarginBottom);
				}
				else if (expressions[i] is GraphicalContinuousDynamicExpression)
				{
					GraphicalContinuousDynamicExpression dynamicExpression = (GraphicalContinuousDynamicExpression)expressions[i];
					if (dynamicExpression.IsVerbal)
					{
						GraphicalSheetLabel label = dynamicExpression.GetGraphicalLabel;
						float left = label.PositionAndShape.RelativePosition.X + label.PositionAndShape.BorderMarginLeft;
						float right = label.PositionAndShape.RelativePosition.X + label.PositionAndShape.BorderMarginRight;
						label.PositionAndShape.RelativePosition = new PointF_2D(label.PositionAndShape.RelativePosition.X, yPosition);
						if (placement == PlacementEnum.Above)
							skyBottomLineCalculator.setSkyLineInRange(staffLine, left, right, yPosition + label.PositionAndShape.BorderMarginTop);
						else if (placement == PlacementEnum.Below)
							skyBottomLineCalculator.setBottomLineInRange(staffLine, left, right, yPosition + label.PositionAndShape.BorderMarginBottom);
					}
					else
					{
						// The wedge keeps the X extent of its first line, and only its lines are
						// rebuilt at the new Y. Types other than crescendo and diminuendo keep
						// their old lines.
						float left = dynamicExpression.Lines[0].Start.X;
						float right = dynamicExpression.Lines[0].End.X;
						if (dynamicExpression.ContinuousDynamic.DynamicType == ContDynamicEnum.crescendo)
							dynamicExpression.recalculateCrescendoLines(left, right, yPosition, this.rules);
						else if (dynamicExpression.ContinuousDynamic.DynamicType == ContDynamicEnum.diminuendo)
							dynamicExpression.recalculateDiminuendoLines(left, right, yPosition, this.rules);
						// Bounding data is recalculated after the lines change, before those lines
						// feed the skyline update.
						dynamicExpression.calcPsi(staffLine.PositionAndShape);
						// Above updates the skyline from Lines[0], and Below updates the bottom
						// line from Lines[1].
						if (placement == PlacementEnum.Above)
							skyBottomLineCalculator.updateSkyLineWithWedge(staffLine, dynamicExpression.Lines[0].Start, dynamicExpression.Lines[0].End);
						else if (placement == PlacementEnum.Below)
							skyBottomLineCalculator.updateBottomLineWithWedge(staffLine, dynamicExpression.Lines[1].Start, dynamicExpression.Lines[1].End);
					}
				}

			}
		}


		/// <summary>
		/// calculate the placement of one measure number.
		/// </summary>
		/// <param name="measure"></param>
		/// <param name="staffLine"></param>
		/// <param name="musicSystem"></param>
		private void calculateSingleMeasureNumberPlacement(GraphicalMeasure measure, StaffLine staffLine, MusicSystem musicSystem)
		{
			// cast due to old dependencies
			PsMusicSystem system = (PsMusicSystem) musicSystem;
			

			// The invariant culture keeps the digits the same whatever the current locale is.
			string text = measure.measureNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
			GraphicalSheetLabel label = new GraphicalSheetLabel(new Label(text, TextAlignment.Right,
				SolnoLor.Common.Enums.Fonts.Times), this.rules.MeasureNumberLabelHeight, TextAlignment.Right, musicSystem.PositionAndShape);

			SkyBottomLineCalculator skyBottomLineCalculator = new SkyBottomLineCalculator(this.rules);

			label.setLabelPositionAndShapeBorders();
			// The right-aligned label's left edge is the measure's X within the system, moved by
			// the label's left margin.
			float left = staffLine.PositionAndShape.RelativePosition.X + measure.PositionAndShape.RelativePosition.X - label.PositionAndShape.BorderMarginLeft;
			float skylineFinalYPos;
			float x_rel = left;
			// The X range end is left minus BorderLeft plus BorderMarginRight, so the range spans
			// the label's width.
			float x_abs = left - label.PositionAndShape.BorderLeft + label.PositionAndShape.BorderMarginRight;
			// On the first staff line of the first system, the staff line's own X is removed,
			// putting the range in staff-line coordinates before the skyline is read.
			if (staffLine == musicSystem.StaffLines[0] && musicSystem == musicSystem.Parent.MusicSystems[0])
			{
				x_rel -= staffLine.PositionAndShape.RelativePosition.X;
				x_abs -= staffLine.PositionAndShape.RelativePosition.X;
			}

			float skyMin = skyBottomLineCalculator.getSkyLineMinInRange(staffLine, x_rel, x_abs);
			// Only a staff line's first measure also considers group brackets, whose tops can rise
			// above the staff there.
			if (measure == staffLine.Measures[0])
			{
				// Starting from 0 means only bracket tops above 0 can lower the result.
				float skyMin2 = 0;
				if (system.GroupBrackets.Count > 0)
				{
			
					for (int k = 0, kLen = system.GroupBrackets.Count; k < kLen; k++)
					{
						GroupBracket groupBracket = system.GroupBrackets[k];
						skyMin2 = Math.Min(skyMin2, (groupBracket.PositionAndShape.BorderTop));
					}
				}
				// Example: a skyline minimum of -2.5 and a bracket top of -3 give -3.
				skylineFinalYPos = Math.Min(skyMin, skyMin2);
			}
			else
				skylineFinalYPos = skyMin;
			// The label never sits below 0: a skyline minimum of 1 still yields 0.
			skylineFinalYPos = Math.Min(0f, skylineFinalYPos);
			label.PositionAndShape.RelativePosition = new PointF_2D(left, skylineFinalYPos);

			// The skyline over the label's range is raised to the label's top edge, so later
			// placements stay clear of it.
			skyBottomLineCalculator.setSkyLineInRange(staffLine, x_rel, x_abs, skylineFinalYPos + label.PositionAndShape.BorderMarginTop);

			// The label becomes part of the system's measure-number labels and is positioned
			// relative to the system's PositionAndShape given at construction.
			musicSystem.MeasureNumberLabels.Add(label);
		}
	}
}
