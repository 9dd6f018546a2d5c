/*
 * Computes horizontal positions of staff entries within a measure and returns the resulting
 * measure width in layout units. calculateXLayoutInMeasure finds the range of vertical containers
 * holding visible entries, then places them in proportion to time through setStaffEntriesXPos,
 * either as one group or, when that is too wide, as beam-bounded subgroups via
 * setStaffEntryXPosInSubgroups. A LayoutVars object carries the running x position and the
 * leftover space right of the last group from one group to the next;
 * calculateRightFreeSpacePosition advances it after each group. The dynamics helpers compute a
 * separate widening factor from the lengths of dynamic expressions.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.HelperObjects;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SolnoLor.MusicalScore.Graphical.LayoutModules
{
    public class XLayoutCalculator
    {
        /// <summary>
        /// Get all Rules (GraphicalMusicSheet-specific or general) that need to be followed regarding the Graphical Music Sheet's the relative X positions.
        /// </summary>
        private readonly EngravingRules rules;

        /// <summary>
        /// Every method here indexes its VerticalGraphicalStaffEntryContainers list by vertical
        /// index; within a container, StaffEntries is indexed by staff number, and its entries may
        /// be null.
        /// </summary>
        private readonly GraphicalMusicSheet graphicalMusicSheet;

        public XLayoutCalculator(GraphicalMusicSheet graphicalMusicSheet, EngravingRules rules)
        {
            this.graphicalMusicSheet = graphicalMusicSheet;

            this.rules = rules;
        }

        /// <summary>
        /// Rather than using a float for the RelativeXPosition, we could also use a Fraction 'RelativeTimestamp' or something,
        /// as this is time based! -> MIDI-Playback, etc. Also, we have a Timestamp on VerticalGraphicalStaffEntryContainer level, which we could use in the beginning, I think.
        /// </summary>
        public float calculateXLayoutInMeasure(List<GraphicalMeasure> measures)
        {
            // This width is returned when no visible staff entry has a parent container, so
            // nothing is laid out.
            float xSpacing = 7.0f;

            // Only the span from the first to the last container holding a visible entry is laid
            // out; hidden instruments' entries don't widen it.
            var minVerticalIndex = int.MaxValue;
            var maxVerticalIndex = int.MinValue;
            foreach (GraphicalMeasure measure in measures)
            {
                foreach (GraphicalStaffEntry gse in measure.staffEntries)
                {
                    if (hasContainerAndIsVisible(gse))
                    {
                        minVerticalIndex = Math.Min(minVerticalIndex, gse.ParentVerticalContainer.Index);
                        maxVerticalIndex = Math.Max(maxVerticalIndex, gse.ParentVerticalContainer.Index);
                    }
                }
            }

            if (minVerticalIndex != int.MaxValue)
            {
                // The first container's left overhang is added so its leftmost symbol starts after
                // the left margin.
                float measureLeftPosition = rules.MeasureLeftMargin + calculateRequiredLeftDistance(minVerticalIndex);

                var layoutVars = new LayoutVars{xPosition = measureLeftPosition};
                // First pass: the whole range as one group with one spacing per smallest duration;
                // the final x position plus the right margin is the width.
                setStaffEntriesXPos(layoutVars, minVerticalIndex, maxVerticalIndex);

                xSpacing = layoutVars.xPosition + rules.MeasureRightMargin;

                // Too wide for one uniform spacing: restart at the left edge and lay out each
                // beamed run and each run between beams on its own, each with its own smallest
                // duration. LayoutVars must be reset first because every pass accumulates into it.
                if (xSpacing > rules.SubMeasureXSpacingThreshold)
                {
                    layoutVars.xPosition = measureLeftPosition;
                    layoutVars.spaceFromLastEntryRightBorderToXPosition = 0.0f;
                    setStaffEntryXPosInSubgroups(layoutVars, minVerticalIndex, maxVerticalIndex);
                    xSpacing = layoutVars.xPosition + rules.MeasureRightMargin;
                }

                // Above 42 units the subgroup layout runs again from the left edge with the same
                // inputs.
                if (xSpacing > 42.0f)
                {
                    //Limited Space, only 2 Measures per Line, first pass
                    layoutVars.xPosition = measureLeftPosition;
                    layoutVars.spaceFromLastEntryRightBorderToXPosition = 0.0f;
                    setStaffEntryXPosInSubgroups(layoutVars, minVerticalIndex, maxVerticalIndex);
                    xSpacing = layoutVars.xPosition + rules.MeasureRightMargin;

                    if (xSpacing > 42.0f)
                    {
                        //Limited Space, only 2 Measures per Line, second pass
                        layoutVars.xPosition = measureLeftPosition;
                        layoutVars.spaceFromLastEntryRightBorderToXPosition = 0.0f;
                        // Still above 42: the time offsets inside each group are scaled by
                        // 42/xSpacing, so 60 gives 0.7. Left overhangs and right free space are
                        // not scaled, so the width can stay above 42.
                        setStaffEntryXPosInSubgroups(layoutVars, minVerticalIndex, maxVerticalIndex, 42.0f/xSpacing);
                        xSpacing = layoutVars.xPosition + rules.MeasureRightMargin;
                    }
                }
            }

            return xSpacing;
        }

        /// <summary>
        /// Needs a parent container as well, because that container's Index sets the layout range.
        /// </summary>
        private bool hasContainerAndIsVisible(GraphicalStaffEntry gse)
        {
            return isNotNullAndIsVisible(gse) && gse.ParentVerticalContainer != null;
        }

        /// <summary>
        /// Visibility comes from the instrument that owns the entry's source staff.
        /// </summary>
        private bool isNotNullAndIsVisible(GraphicalStaffEntry gse)
        {
            return gse != null && gse.SourceStaffEntry.ParentStaff.ParentInstrument.Visible;
        }

        /// <summary>
        /// Splits the range at beam boundaries: a run of containers with no open beam forms one
        /// group, and a run from the container where a beam opens to the one where all open beams
        /// have closed forms another. Each group goes to setStaffEntriesXPos in subgroup mode,
        /// continuing from the shared LayoutVars.
        /// </summary>
        private void setStaffEntryXPosInSubgroups(LayoutVars currentPositionAndSpace,
                int startIndex, int endIndex, float stretchfactor = 1.0f)
        {
            // Beams still open after the current container, summed over its visible entries;
            // clamped at 0 when endings outnumber starts.
            var currentBeamCount = 0;
            // Holds the open-beam count after the previous visible container: 0 followed by a
            // positive count marks a beam start, positive followed by 0 marks its end.
            var startBeamIndex = 0;
            var startEntriesIndex = startIndex;
            // Last visible container index seen; -1 means none yet, so a beam opening at the very
            // first container flushes nothing.
            var endEntriesIndex = -1;
            var updateStartEntriesIndex = false;

            for (int index = startIndex; index <= endIndex; index++)
            {
                VerticalGraphicalStaffEntryContainer currentVerticalContainer =
                    graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index];

                var isNotEmptyVerticalContainer = false;
                // Visibility checks must be performed for each GraphicalStaffEntry
                // because setting positions cannot be done on whole VerticalGraphicalStaffEntryContainers.
                for (int i = 0, size = currentVerticalContainer.StaffEntries.Count; i < size; i++)
                {
                    PsStaffEntry staffEntry = (PsStaffEntry) currentVerticalContainer.StaffEntries[i];

                    if (isNotNullAndIsVisible(staffEntry))
                    {
                        isNotEmptyVerticalContainer = true;
                        var startingBeames = staffEntry.getStartingGraphicalBeams();
                        if (startingBeames.Count > 0)
                        {
                            currentBeamCount += startingBeames.Count;
                        }

                        var endingBeames = staffEntry.getEndingGraphicalBeams();
                        if (endingBeames.Count > 0)
                        {
                            currentBeamCount -= endingBeames.Count;
                            currentBeamCount = Math.Max(0, currentBeamCount);
                        }
                    }
                }

                // Containers without a visible entry neither start nor end a group.
                if (!isNotEmptyVerticalContainer)
                {
                    continue;
                }

                // After a beamed group closes, the next visible container begins the following
                // group.
                if (updateStartEntriesIndex)
                {
                    updateStartEntriesIndex = false;
                    startEntriesIndex = index;
                }

                // Example with containers 0 to 5 and one beam from 2 to 4: at 2 the count rises
                // from 0, so 0..1 is flushed and a group starts at 2; at 4 it falls to 0, so 2..4
                // is flushed; 5 starts a group that is flushed after the loop.
                if (startBeamIndex == 0)
                {
                    if (currentBeamCount > 0)
                    {
                        if (startEntriesIndex <= endEntriesIndex)
                        {
                            setStaffEntriesXPos(currentPositionAndSpace, startEntriesIndex, endEntriesIndex,
                                stretchfactor, true);
                        }

                        startEntriesIndex = index;
                    }
                }
                else
                {
                    // The container that closes the beam belongs to the beamed group.
                    if (currentBeamCount == 0)
                    {
                        setStaffEntriesXPos(currentPositionAndSpace, startEntriesIndex, index, stretchfactor, true);
                        updateStartEntriesIndex = true;
                    }
                }

                startBeamIndex = currentBeamCount;
                endEntriesIndex = index;
            }

            // Flushes the trailing group: a pending run not yet laid out, or a beam still open at
            // the end of the range.
            if ((!updateStartEntriesIndex && startEntriesIndex <= endEntriesIndex) || currentBeamCount > 0)
            {
                setStaffEntriesXPos(currentPositionAndSpace, startEntriesIndex, endEntriesIndex, stretchfactor, true);
            }
        }

        /// <summary>
        /// Puts each visible entry at xPosition plus its time offset from the first container,
        /// times the distance per smallest duration and the stretch factor. With smallest duration
        /// 0.125, distance 3 and offset 0.25, the entry lands 6 units right of xPosition.
        /// LayoutVars is then advanced past the last container.
        /// </summary>
        private void setStaffEntriesXPos(LayoutVars positionAndSpace,
                int startIndex, int endIndex, float stretchfactor = 1.0f, bool subGroupMode = false)
        {
            float xPosition = positionAndSpace.xPosition;
            float spaceFromLastEntryRightBorderToXPosition = positionAndSpace.spaceFromLastEntryRightBorderToXPosition;

            // The group's left overhang must fit, and free space left after the previous group
            // counts toward it, so only the shortfall is added: overhang 2 with free space 1.5
            // shifts by 0.5. In the single-group pass the caller has already added the overhang.
            if (subGroupMode)
            {
                float leftDistance = calculateRequiredLeftDistance(startIndex);
                if (leftDistance > spaceFromLastEntryRightBorderToXPosition)
                {
                    xPosition += leftDistance - spaceFromLastEntryRightBorderToXPosition;
                }
            }

            Fraction smallestDuration = getSmallestDuration(startIndex, endIndex);
            float smallestDurationRequiredDistance =
                getMinimumRequiredDistanceForSmallestDuration(startIndex, endIndex, smallestDuration);

            // Offsets are measured from the first container's timestamp, so its entries sit
            // exactly at xPosition.
            Fraction currentTimestamp = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[startIndex].AbsoluteTimestamp;

            for (int index = startIndex; index <= endIndex; index++)
            {
                for (int i = 0, size = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index].StaffEntries.Count; i < size; i++)
                {
                    GraphicalStaffEntry staffEntry =
                        graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index].StaffEntries[i];

                    if (isNotNullAndIsVisible(staffEntry))
                    {
                        float x = xPosition + (staffEntry.getAbsoluteTimestamp().RealValue - currentTimestamp.RealValue) /
                            smallestDuration.RealValue * smallestDurationRequiredDistance * stretchfactor;
                        // Only X is set; the vertical position is kept.
                        staffEntry.PositionAndShape.RelativePosition = new PointF_2D(x,
                            staffEntry.PositionAndShape.RelativePosition.Y);
                    }
                }
            }

            // The right free space is computed without the stretch factor.
            calculateRightFreeSpacePosition(positionAndSpace, endIndex, smallestDuration, smallestDurationRequiredDistance);
        }

        /// <summary>
        /// The new x is the rightmost visible entry position plus maxRight, the largest of the
        /// entries' right border, the default distance for the time to the next event, and 70% of
        /// the proportional distance for that time. Example: 0.5 left in the measure, smallest
        /// 0.125 and distance 3 give 12 proportional and 6 default; with right border 2, maxRight
        /// is 8.4 and the free space 6.4.
        /// </summary>
        private void calculateRightFreeSpacePosition(LayoutVars positionAndSpace, int index, Fraction smallestDuration,
                float smallestDurationRequiredDistance)
        {
            VerticalGraphicalStaffEntryContainer entrycontainer =
                graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index];
            // Both start at 0, so negative right borders or x positions have no effect.
            float xPosition = 0.0f, right = 0.0f;

            foreach (var gse in entrycontainer.StaffEntries)
            {
                if (isNotNullAndIsVisible(gse))
                {
                    right = Math.Max(right, gse.PositionAndShape.BorderRight);
                    xPosition = Math.Max(xPosition, gse.PositionAndShape.RelativePosition.X);
                }
            }

            // The time to the next event defaults to what remains of the measure after this
            // container, taken from its first non-null entry.
            GraphicalStaffEntry firstStaffEntry = entrycontainer.getFirstNonNullStaffEntry();

            float maxRight = right;
            Fraction minDurationUntilMeasureEndTimestamps = Fraction.minus(firstStaffEntry.ParentMeasure.parentSourceMeasure.Duration, firstStaffEntry.RelInMeasureTimestamp);

            float triggerMinSpacingEndMeasure = minDurationUntilMeasureEndTimestamps.RealValue / smallestDuration.RealValue * smallestDurationRequiredDistance;
            float triggerDefaultSpacingEndMeasure = getDefaultDistanceForDuration(minDurationUntilMeasureEndTimestamps);
            // Only the first later container with a visible entry is checked; if it comes before
            // the measure end, that gap replaces the default.
            for (int i = index + 1; i < graphicalMusicSheet.VerticalGraphicalStaffEntryContainers.Count; i++)
            {
                VerticalGraphicalStaffEntryContainer verticalStaffEntryContainer = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[i];

                var hasVisibleStaffEntry = false;
                for (int j = 0, size = verticalStaffEntryContainer.StaffEntries.Count; j < size; j++)
                {
                    GraphicalStaffEntry gse1 = verticalStaffEntryContainer.StaffEntries[j];
                    if (isNotNullAndIsVisible(gse1))
                    {
                        Fraction duration = Fraction.minus(verticalStaffEntryContainer.AbsoluteTimestamp, entrycontainer.AbsoluteTimestamp);
                        if (duration < minDurationUntilMeasureEndTimestamps)
                        {
                            triggerMinSpacingEndMeasure = duration.RealValue / smallestDuration.RealValue * smallestDurationRequiredDistance;
                            triggerDefaultSpacingEndMeasure = getDefaultDistanceForDuration(duration);
                        }
                        hasVisibleStaffEntry = true;
                        break;
                    }
                }

                if (hasVisibleStaffEntry) break;
            }

            maxRight = Math.Max(maxRight, triggerDefaultSpacingEndMeasure);
            maxRight = Math.Max(maxRight, triggerMinSpacingEndMeasure * 0.7f);

            positionAndSpace.xPosition = xPosition + maxRight;
            // Free space between the rightmost border and the new x, which the next group's left
            // overhang may use.
            positionAndSpace.spaceFromLastEntryRightBorderToXPosition = maxRight - right;
        }

        /// <summary>
        /// Returns how far visible entries reach left of their anchor: the most negative
        /// BorderMarginLeft made positive, or 0 when none is negative. Margins -1.5 and -2 give 2.
        /// </summary>
        private float calculateRequiredLeftDistance(int index)
        {
            float minLeftPosition = 0.0f;
            for (int i = 0, size = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index].StaffEntries.Count;
                    i < size; i++)
            {
                GraphicalStaffEntry gse = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index].StaffEntries[i];
                if (isNotNullAndIsVisible(gse))
                {
                    minLeftPosition = Math.Min(minLeftPosition, gse.PositionAndShape.BorderMarginLeft);
                }
            }

            return Math.Abs(minLeftPosition);
        }

        /// <summary>
        /// Smallest note length over every non-null entry in the range, visible or not. The start
        /// value is built from int.MaxValue so the first real length replaces it; a range with no
        /// entries returns it unchanged.
        /// </summary>
        private Fraction getSmallestDuration(int startIndex, int endIndex)
        {
            var smallestDuration = new Fraction(int.MaxValue, 1, 0, true);
            for (int index = startIndex; index <= endIndex; index++)
            {
                VerticalGraphicalStaffEntryContainer cont = graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index];
                for (int i = 0, size = cont.StaffEntries.Count; i < size; i++)
                {
                    GraphicalStaffEntry entry = cont.StaffEntries[i];
                    if (entry == null) continue;
                    Fraction minNoteLength = entry.findStaffEntryMinNoteLength();
                    if (minNoteLength < smallestDuration)
                    {
                        smallestDuration = minNoteLength;
                    }
                }
            }

            return smallestDuration;
        }

        /// <summary>
        /// Distance per smallest duration that keeps consecutive entries on each visible staff from
        /// overlapping, never below the default distance. Example: previous right margin 2 and next
        /// left margin -1 need 3 units; a gap of 0.25 with smallest 0.125 is factor 2, giving 1.5.
        /// </summary>
        private float getMinimumRequiredDistanceForSmallestDuration(int startIndex,
            int endIndex, Fraction smallestDuration)
        {
            float minDistance = getDefaultDistanceForDuration(smallestDuration);
            int staffSize = graphicalMusicSheet.ParentMusicSheet.Staves.Count;
            for (int i = 0; i < staffSize; i++)
            {
                if (!graphicalMusicSheet.ParentMusicSheet.Staves[i].ParentInstrument.Visible) continue;
                GraphicalStaffEntry prevStaffEntry = null;
                for (int index = startIndex; index <= endIndex; index++)
                {
                    GraphicalStaffEntry staffEntry =
                        graphicalMusicSheet.VerticalGraphicalStaffEntryContainers[index].StaffEntries[i];
                    if (staffEntry == null)
                    {
                        continue;
                    }

                    if (prevStaffEntry != null)
                    {
                        float diff = staffEntry.RelInMeasureTimestamp.RealValue - prevStaffEntry.RelInMeasureTimestamp.RealValue;
                        // Timestamps are relative to the measure, so a pair that doesn't move
                        // forward gives no constraint and is skipped; prevStaffEntry then stays as
                        // it was.
                        if (diff <= 0)
                        {
                            continue;
                        }

                        float factor = diff / smallestDuration.RealValue;
                        float diffBorder = prevStaffEntry.PositionAndShape.BorderMarginRight -
                            staffEntry.PositionAndShape.BorderMarginLeft;
                        float dist = diffBorder / factor;
                        minDistance = Math.Max(minDistance, dist);
                    }

                    prevStaffEntry = staffEntry;
                }
            }

            return minDistance;
        }


        /// <summary>
        /// 12 units per RealValue of 1, capped at 18: 0.25 gives 3, 2 gives 18.
        /// </summary>
        private float getDefaultDistanceForDuration(Fraction duration)
        {
            return Math.Min(18.0f, duration.RealValue * 12.0f);
        }

        /// <summary>
        /// Returns a factor for widening a measure so its dynamics fit. For each visible staff the
        /// dynamics above and below are gathered, and the ratio of their required length to their
        /// laid-out length is taken; the largest ratio, starting from 1, is kept and capped by
        /// MeasureDynamicsMaxScalingFactor. No measures gives 0.
        /// </summary>
        private float checkMeasuresForExtraSpaceForDynamics(List<PsGraphicalMeasure> measures, Fraction minDuration, float maxCorrectedDistance, float firstEntryPosition)
        {
            if (measures.Count == 0) return 0.0f;

            var dynamicScaling = 1.0f;
            SourceMeasure sourceMeasure = measures[0].parentSourceMeasure;
            // measures is indexed by the same staff number as StaffLinkedExpressions.
            for (var staffNr = 0; staffNr < sourceMeasure.StaffLinkedExpressions.Count; staffNr++)
            {
                if (!measures[staffNr].parentStaff.ParentInstrument.Visible) continue;

                var aboveDynamics = new List<AbstractExpression>();
                var belowDynamics = new List<AbstractExpression>();
                for (int i = 0, size = sourceMeasure.StaffLinkedExpressions[staffNr].Count; i < size; i++)
                {
                    var expressions = sourceMeasure.StaffLinkedExpressions[staffNr][i];
                    if (expressions.InstantaniousDynamic != null)
                    {
                        if (expressions.InstantaniousDynamic.Placement == PlacementEnum.Above)
                        {
                            aboveDynamics.Add(expressions.InstantaniousDynamic);
                        }
                        else if (expressions.InstantaniousDynamic.Placement == PlacementEnum.Below)
                        {
                            belowDynamics.Add(expressions.InstantaniousDynamic);
                        }
                    }
                    // A wedge counts only when it ends in this same source measure, and is added
                    // at most once per side.
                    if (expressions.StartingContinuousDynamic != null
                            && expressions.StartingContinuousDynamic.isWedge()
                            && expressions.StartingContinuousDynamic.EndMultiExpression != null
                            && expressions.StartingContinuousDynamic.EndMultiExpression.ParentSourceMeasure == sourceMeasure)
                    {
                        if (expressions.StartingContinuousDynamic.Placement == PlacementEnum.Above
                                && !aboveDynamics.Contains(expressions.StartingContinuousDynamic))
                        {
                            aboveDynamics.Add(expressions.StartingContinuousDynamic);
                        }
                        else if (expressions.StartingContinuousDynamic.Placement == PlacementEnum.Below
                                && !belowDynamics.Contains(expressions.StartingContinuousDynamic))
                        {
                            belowDynamics.Add(expressions.StartingContinuousDynamic);
                        }
                    }
                }

                float aboveMinDistance = calculateDynamicExpressionsMinLength(aboveDynamics);
                float aboveCalcDistance = getCalculatedLengthForDynamicExpressions(aboveDynamics, minDuration, maxCorrectedDistance, firstEntryPosition);
                if (aboveMinDistance > 0.0f && aboveCalcDistance > 0.0f)
                    dynamicScaling = Math.Max(dynamicScaling, aboveMinDistance / aboveCalcDistance);

                float belowMinDistance = calculateDynamicExpressionsMinLength(belowDynamics);
                float belowCalcDistance = getCalculatedLengthForDynamicExpressions(belowDynamics, minDuration, maxCorrectedDistance, firstEntryPosition);
                if (belowMinDistance > 0.0f && belowCalcDistance > 0.0f)
                    dynamicScaling = Math.Max(dynamicScaling, belowMinDistance / belowCalcDistance);
            }

            return Math.Min(dynamicScaling, rules.MeasureDynamicsMaxScalingFactor);
        }

        /// <summary>
        /// Sums the widths: each instantaneous dynamic's own Length, WedgeMinLength for any other
        /// expression.
        /// </summary>
        private float calculateDynamicExpressionsMinLength(List<AbstractExpression> dynamicExpressions)
        {
            float minLength = 0.0f;
            for (int i = 0, size = dynamicExpressions.Count; i < size; i++)
            {
                AbstractExpression expression = dynamicExpressions[i];
                if (expression is InstantaniousDynamicExpression)
                {
                    var ide = (InstantaniousDynamicExpression)expression;
                    minLength += ide.Length;
                }
                else
                {
                    minLength += rules.WedgeMinLength;
                }
            }

            return minLength;
        }

        /// <summary>
        /// Maps a timestamp to x as firstEntryPosition plus timestamp over minDuration times
        /// maxCorrectedDistance. With two or more expressions, the first one's start plus half its
        /// width is compared with the last one's end minus half its width, and only an overlap
        /// gives a result, its size. A single wedge longer than minDuration gives its mapped span:
        /// 0 to 0.5 with minDuration 0.125 and distance 3 gives 12. Anything else gives 0.
        /// </summary>
        private float getCalculatedLengthForDynamicExpressions(List<AbstractExpression> dynamicExpressions,
            Fraction minDuration, float maxCorrectedDistance, float firstEntryPosition)
        {
            var distance = 0.0f;
            if (dynamicExpressions.Count > 1)
            {
                Fraction fromPos, toPos;
                float offsetLeft, offsetRight;
                if (dynamicExpressions[0] is InstantaniousDynamicExpression)
                {
                    InstantaniousDynamicExpression ide = (InstantaniousDynamicExpression)dynamicExpressions[0];
                    fromPos = ide.ParentMultiExpression.Timestamp;
                    offsetLeft = ide.Length / 2.0f;
                }
                else
                {
                    ContinuousDynamicExpression cde = (ContinuousDynamicExpression)dynamicExpressions[0];
                    fromPos = cde.StartMultiExpression.Timestamp;
                    offsetLeft = rules.WedgeMinLength / 2.0f;
                }
                if (dynamicExpressions.Last() is InstantaniousDynamicExpression)
                {
                    InstantaniousDynamicExpression ide = (InstantaniousDynamicExpression) dynamicExpressions.Last();
                    toPos = ide.ParentMultiExpression.Timestamp;
                    offsetRight = ide.Length / 2.0f;
                }
                else
                {
                    ContinuousDynamicExpression cde = (ContinuousDynamicExpression) dynamicExpressions.Last();
                    toPos = cde.EndMultiExpression.Timestamp;
                    offsetRight = rules.WedgeMinLength / 2.0f;
                }
                float xpos1 = firstEntryPosition + (fromPos.RealValue / minDuration.RealValue) * maxCorrectedDistance + offsetLeft;
                float xpos2 = firstEntryPosition + (toPos.RealValue / minDuration.RealValue) * maxCorrectedDistance - offsetRight;
                if(xpos2 - xpos1 < 0.0f) distance = Math.Abs(xpos2 - xpos1);

            }
            else if (dynamicExpressions.Count == 1)
            {
                if (dynamicExpressions[0] is ContinuousDynamicExpression)
                {
                    ContinuousDynamicExpression cde = (ContinuousDynamicExpression) dynamicExpressions[0];
                    Fraction fromPos = cde.StartMultiExpression.Timestamp;
                    Fraction toPos = cde.EndMultiExpression.Timestamp;
                    if (Fraction.minus(toPos, fromPos) > minDuration)
                    {
                        float xpos1 = firstEntryPosition + (fromPos.RealValue / minDuration.RealValue) * maxCorrectedDistance;
                        float xpos2 = firstEntryPosition + (toPos.RealValue / minDuration.RealValue) * maxCorrectedDistance;
                        distance = xpos2 - xpos1;
                    }
                }
            }

            return distance;
        }

        /// <summary>
        /// Running layout state shared by the groups of one pass; the caller resets it before each
        /// full pass.
        /// </summary>
        private class LayoutVars
        {
            public float xPosition;
            /// <summary>
            /// Free space right of the last group's rightmost border up to xPosition, which the
            /// next group's left overhang can reuse.
            /// </summary>
            public float spaceFromLastEntryRightBorderToXPosition;
        }
    }
}
