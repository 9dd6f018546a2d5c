/*
 * Splits a spectrum's phase into regions. It unwraps the phase sample by sample and classifies the
 * second difference of the unwrapped phase at each bin with enough amplitude. doRegionSearch walks
 * the bins, re-unwraps the next sample, refreshes the first and second differences over a short
 * forward window, and hands each bin to searchRegion. searchRegion either opens a region, keeps
 * it, corrects a 2π step, marks a π step as the region's PhaseJumpPosition, or closes it. The open
 * region is held in the openRegion field between calls, and closeOpenRegion moves it into
 * spectralPhaseRegions.
 */
using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.AudioAnalysis.Filtering;

namespace SolnoLor.AudioAnalysis.Algorithms.PhaseRegionFinding
{
    public class MultiHypothesesPhaseRegionFinder : AbstractSpectralPhaseRegionFinder
    {
        /// <summary>
        /// Both arrays have fftLength entries and are indexed up to the phase and unwrapped-phase
        /// lengths, so the input must not be longer.
        /// </summary>
        float[] firstDerivate;
        float[] secondDerivate;
        List<List<SpectralPhaseRegion>> listOfPhaseRegionLists = new List<List<SpectralPhaseRegion>>();
        SpectralPhaseRegion openRegion = null;
        private float TwoPiJump = 2f * (float)Math.PI;
        /// <summary>
        /// Tolerance of 0.3π. Second differences below it count as smooth. Values within 0.6π of 2π
        /// count as wrap steps, and values above 0.7π count as π steps.
        /// </summary>
        private float similarityDelta = 0.3f * (float)Math.PI;
        private int forwardSearchWidth = 10;
        private float amplitudeThresh = 1.0f;
        private int minRegionWidth = 2;
        private List<int> inconsistencyIndeces = new List<int>();
        GaussianFilter gaussFilter;

        public MultiHypothesesPhaseRegionFinder(uint fftLength) : base(fftLength)
        {
            firstDerivate = new float[fftLength];
            secondDerivate = new float[fftLength];
            gaussFilter = new GaussianFilter(5, 1.0);
        }

        protected override List<SpectralPhaseRegion> findRegionInPhase(float[] amplitudeData, float[] phaseData)
        {
            // The list is reused across calls, so it is cleared before each search.
            spectralPhaseRegions.Clear();
            unwrapPhaseData(phaseData);
            doRegionSearch(amplitudeData, phaseData);
            return spectralPhaseRegions;
        }

        private void doRegionSearch(float[] amplitudeData, float[] phaseData)
        {
            // Seeds the differences for the first window before the loop begins at bin 1.
            calcDerivates(0, forwardSearchWidth, phaseData);
            for (int i = 1; i < phaseData.Length; i++)
            {
                // The sample ahead is unwrapped from the current one, so any forced correction at
                // i + 1 carries forward.
                unwrapNextSample(i + 1, phaseData);

                // Bins below amplitudeThresh end any open region.
                if (amplitudeData[i] < amplitudeThresh)
                    closeOpenRegion(i);
                else
                {
                    calcDerivates(i, forwardSearchWidth, phaseData);
                    searchRegion(i, amplitudeData, phaseData);
                }
            }
            // A region still open at the end is closed at the last bin.
            closeOpenRegion(phaseData.Length - 1);
        }
        private void searchRegion(int currentIndex, float[] amplitudeData, float[] phaseData)
        {
            if (openRegion == null)
            {
                bool ampOk = true;
                // A region opens only if the current bin and the next minRegionWidth - 1 bins all
                // reach the threshold.
                for (int i = currentIndex; i < Math.Min(currentIndex + minRegionWidth, phaseData.Length); i++)
                    if (amplitudeData[i] < amplitudeThresh)
                        ampOk = false;

                if (ampOk)
                    createNewOpenRegion(currentIndex);
            }
            else
            {
                if (amplitudeData[currentIndex] < amplitudeThresh)
                    closeOpenRegion(currentIndex);

                // The checks run in a fixed order: smooth, then 2π step, then π step. The 2π test
                // must come before the broader π test.
                if (Math.Abs(secondDerivate[currentIndex]) < similarityDelta)
                    return;
                else if (Math.Abs(secondDerivate[currentIndex]) > TwoPiJump - 2f * similarityDelta)
                {
                    bool ret = false;
                    // A wrap step is corrected only inside an existing region and when the first
                    // difference is near 0 or near π.
                    if (currentIndex - openRegion.LowIndex > 0 && (Math.Abs(firstDerivate[currentIndex]) > Math.PI - similarityDelta || Math.Abs(firstDerivate[currentIndex]) < similarityDelta))
                    {
                        ret = true;

                        // The next sample is forced to step against the sign of the jump. For
                        // example, a negative second difference makes the next step positive.
                        if (secondDerivate[currentIndex] < 0)
                        {
                            unwrapNextSample(currentIndex + 1, phaseData, true);
                        }
                        else
                        {
                            unwrapNextSample(currentIndex + 1, phaseData, false);
                        }
                    }

                    if (!ret)
                        closeOpenRegion(currentIndex);
                    return;
                }
                else if (Math.Abs(secondDerivate[currentIndex]) > Math.PI - similarityDelta)
                {
                    // A π step is recorded only if a further bin exists; at the last bin the
                    // region is closed instead.
                    if (currentIndex + 1 < secondDerivate.Length)
                        openRegion.PhaseJumpPosition = currentIndex;
                    else
                        closeOpenRegion(currentIndex);

                    return;
                }
                else
                    closeOpenRegion(currentIndex);
            }

        }

        /// <summary>
        /// Forces the step direction by adding or subtracting 2π. For example, a step of -5.5 with
        /// jumpUp becomes ≈ 0.78.
        /// </summary>
        private void unwrapNextSample(int curIndex, float[] phase, bool jumpUp)
        {
            float derivate = phase[curIndex] - phase[curIndex - 1];

            if (jumpUp && derivate < 0)
                derivate += TwoPiJump;

            if (!jumpUp && derivate > 0)
                derivate -= TwoPiJump;

            unwrappedPhase[curIndex] = unwrappedPhase[curIndex - 1] + derivate;
        }

        private void unwrapNextSample(int curIndex, float[] phase)
        {
            if (curIndex == 0)
            {
                unwrappedPhase[0] = phase[curIndex];
                return;
            }

            // Calls one past the end are ignored, because doRegionSearch asks for i + 1 on its
            // last bin.
            if (curIndex >= phase.Length)
                return;

            // The unwrapped-minus-raw offset of the previous bin is carried forward, and 2π is
            // added or removed when the raw step exceeds maxPiJumpHeight. For example, going from
            // 3.0 to -3.0 with a zero offset gives -3.0 + 2π ≈ 3.28.
            float jump = unwrappedPhase[curIndex - 1] - phase[curIndex - 1];
            float compJump = phase[curIndex] - phase[curIndex - 1];

            if (compJump > maxPiJumpHeight)
                jump -= TwoPiJump;
            else if (compJump < -maxPiJumpHeight)
                jump += TwoPiJump;

            unwrappedPhase[curIndex] = phase[curIndex] + jump;
        }

        private void calcDerivates(int currentIndex, int numSamples, float[] phaseData)
        {
            // At bin 0 there is no previous sample, so both differences are set to 0 and the
            // window starts at 1.
            if (currentIndex == 0)
            {
                currentIndex++;
                numSamples--;
                firstDerivate[0] = 0;
                secondDerivate[0] = 0;
            }

            for (int i = currentIndex; i < Math.Min(currentIndex + numSamples, unwrappedPhase.Length); i++)
            {
                firstDerivate[i] = unwrappedPhase[i] - unwrappedPhase[i - 1];
            }
            // The second difference at i uses the first differences at i and i + 1, so the window
            // starts one bin earlier to refresh the entry whose right neighbour just changed.
            for (int i = currentIndex - 1; i < Math.Min(currentIndex + numSamples - 1, phaseData.Length - 1); i++)
            {
                secondDerivate[i] = firstDerivate[i + 1] - firstDerivate[i];

            }
        }

        private void createNewOpenRegion(int lowIndex)
        {
            inconsistencyIndeces.Clear();
            openRegion = new SpectralPhaseRegion();
            openRegion.LowIndex = lowIndex;
        }

        private void closeOpenRegion(int highIndex)
        {
            // Closing with no open region does nothing, so callers can close unconditionally.
            if (openRegion == null)
                return;

            openRegion.HighIndex = highIndex;
            spectralPhaseRegions.Add(openRegion);
            openRegion = null;
        }
    }
}
