using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.HelperObjects;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    public class DynamicsCalculator : IAfterSheetReadingModule
    {
        private static void fillDynamicsList(MusicSheet musicSheet, SourceMeasure sourceMeasure, List<List<DynamicsContainer>> dynListStaves)
        {
            // A MultiExpression may contain an instantaneous Dynamic or a Starting Wedge
            // Both can be inside one Multiexpression. The Instantaneous expression will be added 
            // to the wedge rather than added to the dynListStaves

            for (int i = 0; i < sourceMeasure.StaffLinkedExpressions.Count; i++)
            {
                for (int j = 0, bound = sourceMeasure.StaffLinkedExpressions[i].Count; j < bound; j++)
                {
                    var multiExpr = sourceMeasure.StaffLinkedExpressions[i][j];

                    if (multiExpr.InstantaniousDynamic == null && multiExpr.StartingContinuousDynamic == null) continue;

                    // The staff index is stored on the expression before it goes into a container
                    // so later steps can find which staff it belongs to.
                    multiExpr.StaffNumber = i;

                    // hairpin wedge start and end in same multiExpression - continue
                    if (multiExpr.StartingContinuousDynamic != null && multiExpr.StartingContinuousDynamic.isWedge() &&
                        multiExpr.StartingContinuousDynamic.EndMultiExpression != null &&
                        multiExpr.AbsoluteTimestamp.equals(multiExpr.StartingContinuousDynamic.EndMultiExpression.AbsoluteTimestamp))
                    {
                        continue;
                    }

                    if (multiExpr.InstantaniousDynamic != null)
                    {
                        // A dynamic that is shared with the neighbouring staff is added to both
                        // lists as separate containers that point to the same expression object.
                        dynListStaves[i].Add(new DynamicsContainer(multiExpr.InstantaniousDynamic, multiExpr.StaffNumber));

                        var staffIndex = getOtherStaffIndexIfLinkedStavesAreDetected(musicSheet, 
                            i, multiExpr.InstantaniousDynamic.Placement);
                        if ( staffIndex >= 0)
                        {
                            dynListStaves[staffIndex].Add(new DynamicsContainer(multiExpr.InstantaniousDynamic, staffIndex));
                        }
                    }
                        

                    if (multiExpr.StartingContinuousDynamic != null)
                    {
                        dynListStaves[i].Add(new DynamicsContainer(multiExpr.StartingContinuousDynamic, multiExpr.StaffNumber));

                        var staffIndex = getOtherStaffIndexIfLinkedStavesAreDetected(musicSheet,
                            i, multiExpr.StartingContinuousDynamic.Placement);
                        if (staffIndex >= 0)
                        {
                            dynListStaves[staffIndex].Add(new DynamicsContainer(multiExpr.StartingContinuousDynamic, staffIndex));
                        }
                    }
                }
            }     
        }

        /**
         * If the current staff contains the dynamicExpression with "Below" placement and 
         * the staff is the upper one of a two staff instrument, it returns the index of the 
         * lower staff. An analogous routine for the upper staff is implemented as well.
         * If no cross staff placement/ no linked root staff is detected, it returns -1
         */
        private static int getOtherStaffIndexIfLinkedStavesAreDetected(MusicSheet musicSheet,
            int staffIndex, PlacementEnum dynamicExpressionPlacement)
        {
            // The staff index here counts over the whole sheet, while positionInInstrument counts
            // only within the parent instrument.
            Staff staff = musicSheet.getStaffFromIndex(staffIndex);
            int positionInInstrument = staff.ParentInstrument.Staves.IndexOf(staff);
            int staffCount = staff.ParentInstrument.Staves.Count;

            // Only the first two staves of an instrument are linked: a dynamic below the upper
            // staff is also given to the staff after it, and one above the second staff to the
            // staff before it.
            if (staffCount > 1 && positionInInstrument == 0 &&
                dynamicExpressionPlacement == PlacementEnum.Below)
            {
                return staffIndex + 1;
            }
            else if ( staffCount > 1 && positionInInstrument == 1 &&
                dynamicExpressionPlacement == PlacementEnum.Above) {

                return staffIndex - 1;
            }
            return -1;
        }

        /// <summary>
        /// Expects at least one item; an empty list would fail on the first index.
        /// </summary>
        private static bool allContinuousInSameDirection(List<ContinuousDynamicExpression> contDynList)
        {
            ContDynamicEnum dynType = contDynList[0].DynamicType;
            for (int i = 0, bound = contDynList.Count; i < bound; i++)
            {
                var contDynamic = contDynList[i];
                if (contDynamic.DynamicType == dynType) continue;
                return false;
            }
            return true;
        }

        private static bool instantaneousExprIsCloselyAfterContinuousExpr(ContinuousDynamicExpression contDynamic,
            InstantaniousDynamicExpression instDynamic) {

            // Counts as close when the instantaneous dynamic is in the same measure as the end of
            // the continuous one or in the next measure; a larger distance returns false.
            if (instDynamic.ParentMultiExpression.ParentSourceMeasure.MeasureNumber - contDynamic.EndMultiExpression.ParentSourceMeasure.MeasureNumber < 2)
            {
                return true;
            }
            return false;
        }

        private static int getStepCountFromMeasureDistance(ContinuousDynamicExpression dynExpr)
        {
            // wedge
            int measureCount;
            if (dynExpr.EndMultiExpression == null)
            {
                measureCount = 1;
            }
            // <dynamic tag="cresc-poco-a-poco" until="measure-end"/>
            else
            {
                // Counts measures between start and end measure numbers, so a span inside one
                // measure gives 0 and is raised to 1 by the Max below.
                measureCount = dynExpr.EndMultiExpression.ParentSourceMeasure.MeasureNumber - dynExpr.StartMultiExpression.ParentSourceMeasure.MeasureNumber;

            }
            // one dynamic per 4 measures + 1 for starting measure
            return (Math.Max(1, measureCount) / 4 + 1);
        }

        private static void doOneStepPerWedgeOrEachFourMeasures(List<ContinuousDynamicExpression> contDynList, DynamicEnum startDynamic)
        {
            // find current index in dynamicToRelativeVolumeDict
            int maxIndex = InstantaniousDynamicExpression.dynamicToRelativeVolumeDict.Count;
            float startVolume = InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[startDynamic];
            int index = 0;
            var dynamicArray = InstantaniousDynamicExpression.dynamicToRelativeVolumeDict.ToArray();
            // Walks the volume table in its enumeration order to find the position whose value
            // matches the start volume; if none matches, index ends equal to the table count.
            for (int i = 0, bound = dynamicArray.Length; i < bound; i++)
            {
                var keyValuePair = dynamicArray[i];
                if (Math.Abs(keyValuePair.Value - startVolume) < 0.0001f)
                {
                    break;
                }
                index++;
            }

            float endVolume = startVolume;

            // add one step per wedge or every four measures
            for (int i = 0, bound = contDynList.Count; i < bound; i++)
            {
                var dynamic = contDynList[i];
                dynamic.StartVolume = endVolume;

                if (dynamic.isWedge())
                {
                    if (dynamic.DynamicType == ContDynamicEnum.crescendo)
                    {
                        // Each step moves one position in the volume table's key order, clamped to
                        // the first and last entries, so repeated crescendos stay at the loudest
                        // entry.
                        index = Math.Min(index + 1, maxIndex - 1);
                    } else
                    {
                        index = Math.Max(index - 1, 0);
                    }
                }

                else
                {
                    // A non-wedge text dynamic moves more steps the longer it spans: 3 measures
                    // give 3/4+1 = 1 step, 8 measures give 8/4+1 = 3 steps.
                    var stepCount = getStepCountFromMeasureDistance(dynamic);

                    if (dynamic.DynamicType == ContDynamicEnum.crescendo)
                    {
                        index = Math.Min(index + stepCount, maxIndex - 1);
                    }
                    else
                    {
                        index = Math.Max(index - stepCount, 0);
                    }
                }

                // The end volume of this expression is read at the new index and becomes the start
                // volume of the next one, so consecutive expressions join without a jump.
                InstantaniousDynamicExpression.dynamicToRelativeVolumeDict
                    .TryGetValue(InstantaniousDynamicExpression.dynamicToRelativeVolumeDict.Keys.ElementAt(index),
                    out endVolume);

                dynamic.EndVolume = endVolume;
            }



        }

        private static void calculateInBeetweenVolumes(List<ContinuousDynamicExpression> contDynList, DynamicEnum startDynamic,
            InstantaniousDynamicExpression instDynEnd)
        {
            // one wedge, no instantaneous dynamic, the non wedge starting and ending dynamics will get a diminuendo
            // and the possible wedge crescendo
            if (contDynList.Count == 0) return;

            float startVolume = InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[startDynamic];

            var lastExpr = contDynList[contDynList.Count - 1];
            

            // Without a closing instantaneous dynamic near the end of the group, there is no
            // target volume, so the volumes come from fixed steps alone.
            if (instDynEnd == null || !instantaneousExprIsCloselyAfterContinuousExpr(lastExpr, instDynEnd))
            {
                doOneStepPerWedgeOrEachFourMeasures(contDynList, startDynamic);
            }
            // one instantaneous dynamic for the end of the continuous expression group
            // ==> calculate the volumes
            else
            {
                float endVolume = InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[instDynEnd.DynEnum];
                contDynList[0].StartVolume = startVolume;

                // only one continuous Expression before the end instantaneous Dynamic,
                // it is possible that the end volume is inside it -> assign endVolume
                if (contDynList.Count == 1)
                {
                    // A single expression takes the target volume only when its direction agrees
                    // with it, such as a crescendo from p towards f; otherwise the fixed steps
                    // apply.
                    if (contDynList[0].DynamicType == ContDynamicEnum.crescendo &&
                        (InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[startDynamic] <
                        InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[instDynEnd.DynEnum]) ||
                        contDynList[0].DynamicType == ContDynamicEnum.diminuendo &&
                        InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[startDynamic] >
                        InstantaniousDynamicExpression.dynamicToRelativeVolumeDict[instDynEnd.DynEnum])
                    {
                        contDynList[0].EndVolume = endVolume;
                    }
                    else
                    {
                        doOneStepPerWedgeOrEachFourMeasures(contDynList, startDynamic);
                    }
                }
                else if (allContinuousInSameDirection(contDynList))
                {
                    // we need to check here if enough continuous expressions, else
                    // assume that there are dynamics that are missing and add a step for each 4 measures
                    if ((startVolume < endVolume && contDynList[0].DynamicType == ContDynamicEnum.crescendo) ||
                        (startVolume > endVolume && contDynList[0].DynamicType == ContDynamicEnum.diminuendo))
                    {
                        // Splits the change evenly across the group, for example from 0.4 to 0.7
                        // over three expressions gives increments of 0.1 each.
                        float increment = (endVolume - startVolume) / contDynList.Count;
                        float currentVolume = startVolume;
                        for (int i = 0, bound = contDynList.Count; i < bound; i++)
                        {
                            var dynamic = contDynList[i];

                            dynamic.StartVolume = currentVolume;
                            currentVolume += increment;
                            dynamic.EndVolume = currentVolume;
                        }
                    }
                    else
                    {
                        doOneStepPerWedgeOrEachFourMeasures(contDynList, startDynamic);
                    }
                }
                // only add relativeChange to the wave - only has effect if there were continuous dynamics missing
                else
                {

                    // Mixed directions: the fixed steps are computed first, then only the
                    // expressions in one direction are scaled so the group still ends on the
                    // target volume.
                    doOneStepPerWedgeOrEachFourMeasures(contDynList, startDynamic);

                    var endVolumeOfLastDecrescendo = lastExpr.EndVolume;
                    if (endVolumeOfLastDecrescendo > endVolume)
                    {
                        // calculate total change of all diminuendos
                        float allDiminuendosVolumeChange = 0f;


                        for (int i = 0, bound = contDynList.Count; i < bound; i++)
                        {
                            var dynamic = contDynList[i];

                            if (dynamic.DynamicType == ContDynamicEnum.diminuendo)
                            {
                                allDiminuendosVolumeChange += dynamic.EndVolume - dynamic.StartVolume;
                            }
                        }

                        // avoid division by zero
                        float relativeChange = 1f;
                        // When there are no diminuendos the factor stays 1, so the volumes are
                        // only chained again without scaling.
                        if (Math.Abs(allDiminuendosVolumeChange - 0f) > 0.0001f)
                        {
                            // Scales the diminuendos so their combined change absorbs the gap to
                            // the target, for example a total of -0.2 with the last end 0.1 above
                            // the target gives (-0.2 - 0.1) / -0.2 = 1.5.
                            relativeChange = (allDiminuendosVolumeChange + (endVolume - endVolumeOfLastDecrescendo)) / allDiminuendosVolumeChange;
                        }

                        // update begin and end volumes for all the continuous dynamic expressions
                        float currentVolumeHelper = startVolume;

                        for (int i = 0, bound = contDynList.Count; i < bound; i++)
                        {
                            var dynamic = contDynList[i];

                            var diff = dynamic.EndVolume - dynamic.StartVolume;
                            if (dynamic.DynamicType == ContDynamicEnum.diminuendo)
                            {
                                diff *= relativeChange;
                            }

                            // Rebuilds the chain from the start volume so each expression begins
                            // where the one before ended after scaling.
                            dynamic.StartVolume = currentVolumeHelper;
                            currentVolumeHelper += diff;
                            dynamic.EndVolume = currentVolumeHelper;
                        }
                    }
                    else
                    {
                        float allCrescendosVolumeChange = 0f;

                        for (int i = 0, bound = contDynList.Count; i < bound; i++)
                        {
                            var dynamic = contDynList[i];

                            if (dynamic.DynamicType == ContDynamicEnum.crescendo)
                            {
                                allCrescendosVolumeChange += dynamic.EndVolume - dynamic.StartVolume;
                            }
                        }

                        float relativeChange = 1f;
                        if (Math.Abs(allCrescendosVolumeChange - 0f) > 0.0001f)
                        {
                            // Same scaling applied to the crescendos when the last end volume is
                            // at or below the target volume.
                            relativeChange = (allCrescendosVolumeChange + (endVolume - endVolumeOfLastDecrescendo)) / allCrescendosVolumeChange;
                        }

                        // update begin and end volumes for all the continuous dynamic expressions
                        float currentVolumeHelper = startVolume;
                        for (int i = 0, bound = contDynList.Count; i < bound; i++)
                        {
                            var dynamic = contDynList[i];

                            var diff = dynamic.EndVolume - dynamic.StartVolume;
                            if (dynamic.DynamicType == ContDynamicEnum.crescendo)
                            {
                                diff *= relativeChange;
                            }

                            dynamic.StartVolume = currentVolumeHelper;
                            currentVolumeHelper += diff;
                            dynamic.EndVolume = currentVolumeHelper;
                        }

                    }
                }

            }


        }

        private static void checkForSplittedStavesFromOneInstrument(List<List<DynamicsContainer>> dynListStaves, int completeNumberOfStaves,
            List<Staff> staffList)
        {
            // Check for splitted staves from one instrument.
            // If one staff has a dynamic below and the other staff has one above,
            // then both expressions should be copied to both staves
            // At this point we don't need to check for PlacementEnum.Below, due to the fact that
            // all dynamics without preferred placement are assigned to the staff they are in
            // check in AbstractMusicDataImporter class staff asignment of multiExpressions
            for (int i = 1, bound = completeNumberOfStaves; i < bound; i++)
            {
                bool shouldAlign = true;

                // don't  align dynamics for stream and drum instruments
                if (!SubInstrument.isPianoInstrument(staffList[i].ParentInstrument.MidiInstrumentId) ||
                    !SubInstrument.isPianoInstrument(staffList[i - 1].ParentInstrument.MidiInstrumentId))
                {
                    // We don't align the dynamic expression for splitted staves from one instrument
                    // if they don't have the same sourceMeasures, so e.g. a drumset or xylophone 
                    continue;
                }

                // if the expression list is not from the lower staff of two staves of the same
                // instrument as the staff before it, it shouldn't be aligned
                if (staffList[i].ParentInstrument.Staves.Count < 2 || !staffList[i].Equals(staffList[i].ParentInstrument.Staves[1]) ||
                    !staffList[i - 1].Equals(staffList[i].ParentInstrument.Staves[0]))
                {
                    continue;
                }

                // don't align if a dynamic expression of the upper staff has "above" placement
                for (int j = 0, bound2 = dynListStaves[i - 1].Count; j < bound2; j++)
                {
                    var container = dynListStaves[i - 1][j];
                    if ((container.InstantaniousDynamicExpression != null && 
                        container.InstantaniousDynamicExpression.Placement == PlacementEnum.Above) ||
                        (container.ContinuousDynamicExpression != null 
                        && container.ContinuousDynamicExpression.Placement == PlacementEnum.Above))
                    {
                        shouldAlign = false;
                    }
                }

                for (int j = 0, bound2 = dynListStaves[i].Count; j < bound2; j++)
                {
                    var container = dynListStaves[i][j];
                    if ((container.InstantaniousDynamicExpression != null && 
                        container.InstantaniousDynamicExpression.Placement == PlacementEnum.Below) ||
                        (container.ContinuousDynamicExpression != null 
                        && container.ContinuousDynamicExpression.Placement == PlacementEnum.Below))
                    {
                        shouldAlign = false;
                    }
                }

                // Both lists are still mixed at this point; the counts are read before adding, so
                // each loop copies only the entries that were there before the copy began.
                if (shouldAlign)
                {
                    int upperCount = dynListStaves[i - 1].Count;
                    for (int j = 0, bound2 = dynListStaves[i].Count; j < bound2; j++)
                    {
                        var container = dynListStaves[i][j];
                        if (container.InstantaniousDynamicExpression != null)
                        {
                            dynListStaves[i - 1].Add(new DynamicsContainer(container.InstantaniousDynamicExpression, i - 1));
                        } else
                        {
                            dynListStaves[i - 1].Add(new DynamicsContainer(container.ContinuousDynamicExpression, i - 1));
                        }
                    }

                    // This loop copies back only what the upper staff contained before it received
                    // the containers from the lower staff.
                    for (int j = 0, bound2 = upperCount; j < bound2; j++)
                    {
                        var container = dynListStaves[i - 1][j];
                        if (container.InstantaniousDynamicExpression != null)
                        {
                            dynListStaves[i].Add(new DynamicsContainer(container.InstantaniousDynamicExpression, i));
                        }
                        else
                        {
                            dynListStaves[i].Add(new DynamicsContainer(container.ContinuousDynamicExpression, i));
                        }
                    }

                }
            }
        }

        // For the moment we assume, that a mf with the same keyAndClef is ok for a crescendo to be still 
        // mf, peviously we looked at the staffKeyAndClef. Now we look at the whole instrument staves
        private static void fillDynamicExpressions(MusicSheet musicSheet)
        {
            // Works on the sheet's own lists, so calling this twice on one sheet would add the
            // staves and entries a second time.
            List<List<DynamicsContainer>> dynListStaves = musicSheet.DynListStaves;
            int completeNumberOfStaves = musicSheet.getCompleteNumberOfStaves();
            List<DynamicsContainer> timeList = musicSheet.TimestampSortedDynamicExpressionsList;
            List<Staff> staffList = musicSheet.Staves;
            

            // create the staff lists
            for (int i = 0; i < completeNumberOfStaves; i++)
            {
                dynListStaves.Add(new List<DynamicsContainer>());
            }

            // step one - fill dynamicsList
            for (int i = 0, bound = musicSheet.SourceMeasures.Count; i < bound; i++)
            {
                var sourceMeasure = musicSheet.SourceMeasures[i];
                fillDynamicsList(musicSheet, sourceMeasure, dynListStaves); ;
            }

            checkForSplittedStavesFromOneInstrument(dynListStaves, completeNumberOfStaves, staffList);
           
           


            // step two - compute intermidiate values
            for (int i = 0, bound = dynListStaves.Count; i < bound; i++)
            {
                var dynList = dynListStaves[i];
                // Each staff starts at mp until its first instantaneous dynamic that is listed in
                // the volume table.
                DynamicEnum startDynamic = DynamicEnum.mp;

                var contDynList = new List<ContinuousDynamicExpression>();
                for (int j = 0, bound2 = dynList.Count; j < bound2; j++)
                {
                    var dynContainer = dynList[j];
                    // Continuous dynamics are gathered until the next instantaneous dynamic, which
                    // closes the group and supplies its target volume.
                    if (dynContainer.InstantaniousDynamicExpression == null)
                    {
                        contDynList.Add(dynContainer.ContinuousDynamicExpression);
                        continue;
                    }

                    // Instantaneous dynamics that are not in the volume table neither close the
                    // group nor change the start dynamic, so the continuous ones keep collecting
                    // across them.
                    if (InstantaniousDynamicExpression.dynamicToRelativeVolumeDict.ContainsKey(dynContainer.InstantaniousDynamicExpression.DynEnum))
                    {
                        calculateInBeetweenVolumes(contDynList, startDynamic, dynContainer.InstantaniousDynamicExpression);
                        startDynamic = dynContainer.InstantaniousDynamicExpression.DynEnum;
                        contDynList.Clear();
                    }
                }

                // Continuous dynamics after the last instantaneous one on a staff have no target,
                // so they get fixed steps from the current start dynamic.
                if (contDynList.Count > 0
                     && InstantaniousDynamicExpression.dynamicToRelativeVolumeDict.ContainsKey(startDynamic))
                {
                    calculateInBeetweenVolumes(contDynList, startDynamic, null);
                }
            }

            // step three
            // add to TimestampSortedDynamicExpressionsList the continuous dynamics
            // and those instantaneous dynamics that have a relative volume

            for (int i = 0; i < dynListStaves.Count; i++)
            {
                for (int j = 0, bound = dynListStaves[i].Count; j < bound; j++)
                {
                    var container = dynListStaves[i][j];

                    // Instantaneous dynamics without a relative volume are left out of the time
                    // list; continuous ones are always added.
                    if (container.InstantaniousDynamicExpression == null || 
                        InstantaniousDynamicExpression.dynamicToRelativeVolumeDict.ContainsKey(container.InstantaniousDynamicExpression.DynEnum))
                    {
                        timeList.Add(container);
                    }
                }
            }

            // Sorting relies on the comparison that DynamicsContainer defines; the entries are
            // collected staff by staff before this.
            timeList.Sort();
        }


        #region IAfterSheetReadingModule

        public void calculate(MusicSheet musicSheet)
        {
            fillDynamicExpressions(musicSheet);
        }

        #endregion
    }
}
