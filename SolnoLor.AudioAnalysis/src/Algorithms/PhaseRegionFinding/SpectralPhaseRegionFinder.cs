using System;
using System.Collections.Generic;
using SolnoLor.AudioAnalysis.DataObjects;
using SolnoLor.Common.Exceptions;

namespace SolnoLor.AudioAnalysis.Algorithms.PhaseRegionFinding
{
    /// <summary>
    /// The currently best algorithm to find regions of an otherwise continuous phase plot.
    /// </summary>
    public class SpectralPhaseRegionFinder : AbstractSpectralPhaseRegionFinder
    {
        /// <summary>
        /// With a threshold of 0, every bin with positive amplitude can seed a jump.
        /// </summary>
        private float amplitudeNoiseThresh = 0.0f;

        private List<SpectralPhaseRegion> phaseRegions = new List<SpectralPhaseRegion>();

        private float minPiJumpValue;

        public SpectralPhaseRegionFinder(uint fftLength) : base(fftLength)
        {
            // Mirrors maxPiJumpHeight around π. For example, 1.2π gives 0.8π.
            minPiJumpValue = (float)Math.PI - (maxPiJumpHeight - (float)Math.PI);
        }

        /// <summary>
        /// this is the most important function in this class -> it finds the phase regions in a continuous phase signal.
        /// </summary>
        /// <param name="amplitudeData">the corresponding amplitude data (FFT amplitude data of a signal). It is used to remove PI jumps (225 to -225 phase data) of signals with near 0 amplitude.</param>
        /// <param name="phaseData"> the phase data which is scanned for PI-jumps for which a lot of dedicated preprocessing must be performed. </param>
        /// <returns>this list contains the start (lowIndex) and stop (highIndex) positions of the corresponding phase regions. the indices are the indices in the array "phaseData"</returns>
        protected override List<SpectralPhaseRegion> findRegionInPhase(float[] amplitudeData, float[] phaseData)
        {
            unwrapPhaseData(phaseData);
            float phaseDerivStopVal = 0.1f;

            phaseRegions.Clear();
            List<int> jumpIndices = new List<int>();

            //We start by finding all points which stick out due to a high derivative
            for (int i = 0; i < unwrappedPhaseDerivative.Length; i++)
            {
                // Each bin whose unwrapped phase derivative goes above minPiJumpValue seeds one
                // region, so neighbouring jump bins give overlapping regions.
                if (unwrappedPhaseDerivative[i] > minPiJumpValue && amplitudeData[i] > amplitudeNoiseThresh)
                {
                    jumpIndices.Add(i);
                }
            }

            foreach (int val in jumpIndices)
            {
                bool continueSearch = true;
                bool continueSearch_HighIndex = true;
                SpectralPhaseRegion newRegion = new SpectralPhaseRegion();
                newRegion.LowIndex = val - 1;
                newRegion.HighIndex = val + 1;
                newRegion.PhaseJumpWidth = 1;
                newRegion.PhaseJumpPosition = val;

                // Grows the region out to both sides, one bin per side per pass, until the change
                // in the derivative between neighbours exceeds phaseDerivStopVal or the array
                // ends.
                while (continueSearch || continueSearch_HighIndex)
                {
                    if (continueSearch)
                    {
                        if (newRegion.LowIndex - 1 < 0)
                        {
                            continueSearch = false;
                        }
                        else
                        {
                            float phaseDeriv = unwrappedPhaseDerivative[newRegion.LowIndex] - unwrappedPhaseDerivative[newRegion.LowIndex - 1];
                            if (Math.Abs(phaseDeriv) > phaseDerivStopVal)
                                continueSearch = false;
                            else
                                newRegion.LowIndex--;
                        }
                    }

                    if (continueSearch_HighIndex)
                    {
                        if (newRegion.HighIndex + 1 >= unwrappedPhaseDerivative.Length)
                        {
                            continueSearch_HighIndex = false;
                        }
                        else
                        {
                            float phaseDeriv = unwrappedPhaseDerivative[newRegion.HighIndex] - unwrappedPhaseDerivative[newRegion.HighIndex + 1];
                            if (Math.Abs(phaseDeriv) > phaseDerivStopVal)
                                continueSearch_HighIndex = false;
                            else
                                newRegion.HighIndex++;
                        }
                    }
                }

                PhaseRegions.Add(newRegion);
            }

            return PhaseRegions;
        }

    }
}
