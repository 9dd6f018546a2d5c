using SolnoLor.Common.Interfaces;
using System.Collections.Generic;

namespace SolnoLor.Common.Parametrization.Permutation
{
    /// <summary>
    /// Sweeps one parameter at a time while all others keep their loaded values; each run starts
    /// with the unchanged configuration.
    /// </summary>
    public class SeperateParameterPermutator : AbstractParameterPermutator
    {
        /// <summary>
        /// Snapshot of the loaded values, used to reset the working set before every step.
        /// </summary>
        Parameters defaultParameter = new Parameters();

        int actuallyPermutatingParameterIndex = 0;
        List<IncrementingParameter> incrementingParameters = new List<IncrementingParameter>();

        public SeperateParameterPermutator(ISettings permutationSettings, ISettings configurationSettings) : base(configurationSettings)
        {
            defaultParameter.copy(this.parameters);
            foreach (IParameter parameter in this.parameters.ParameterList)
            {
                IncrementingParameter incrPara = new IncrementingParameter(permutationSettings, parameter);
                if (incrPara.step != 0)
                    incrementingParameters.Add(incrPara);
            }
        }

        int runCnt = 0;
        protected override bool permutateParameters()
        {
            if (endReached)//end of permutations reached
            {
                return false;
            }
            runCnt++;
            // Resetting each step removes the previous step's change; the swept parameter is then
            // set again from its actualValue.
            this.parameters.copy(defaultParameter);// getting pure configuration.settings
            if (runCnt == 1)//if intial run, return without any parameter changes
            {
                return true;
            }
            if (incrementingParameters.Count == 0)//no active incrementing parameters
            {
                return false;
            }
            else if (runCnt == 2)//after intial run with default permutation, prepare next run with changed paramaeter.
            {
                incrementingParameters[actuallyPermutatingParameterIndex].setParameterValue(incrementingParameters[actuallyPermutatingParameterIndex].actualValue);
                return true;
            }
            else
            {
                IncrementingParameter incrPara = incrementingParameters[actuallyPermutatingParameterIndex];
                if (!incrPara.increment())//increment parameter as usual
                {
                    return true;
                }
                else //parameter overflow(end of parameter incrtement permutation for the actuallyPermutatingParameterIndex parameter
                {
                    actuallyPermutatingParameterIndex++;
                    if (actuallyPermutatingParameterIndex >= incrementingParameters.Count)//worst case: last permutation for the last parameter happened - no more permutations left
                    {
                        endReached = true;
                        return false;
                    }
                    //apply next parameter starting configuration
                    this.parameters.copy(defaultParameter);//this time it is necessary to again reset the parameterfile -> otherwise, parameters would be influenced by others in the incremtentingParameter list.
                    incrementingParameters[actuallyPermutatingParameterIndex].setParameterValue(incrementingParameters[actuallyPermutatingParameterIndex].actualValue);
                }
                return true;
            }
        }
    }
}
