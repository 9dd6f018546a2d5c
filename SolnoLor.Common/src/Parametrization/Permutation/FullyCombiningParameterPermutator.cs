using SolnoLor.Common.Interfaces;
using System.Collections.Generic;

namespace SolnoLor.Common.Parametrization.Permutation
{
    /// <summary>
    /// Steps through every combination of the swept parameters, like an odometer: the first
    /// parameter changes fastest and carries into the next when it wraps.
    /// </summary>
    public class FullyCombiningParameterPermutator : AbstractParameterPermutator
    {
        List<IncrementingParameter> incrementingParameters= new List<IncrementingParameter>();

        public FullyCombiningParameterPermutator(ISettings permutationSettings, ISettings configurationSettings) : base(configurationSettings)
        {
            foreach (IParameter parameter in this.parameters.ParameterList)
            {
                IncrementingParameter incrParameter = new IncrementingParameter(permutationSettings, parameter);
                // A step of 0 means the parameter has no sweep settings and keeps its loaded
                // value.
                if(incrParameter.step != 0)
                    incrementingParameters.Add(incrParameter);
            }
        }

        private bool firstRun = true;
        protected override bool permutateParameters()
        {
            // The first call hands out the starting values unchanged; every parameter already sits
            // at its min from the IncrementingParameter constructor.
            if (firstRun)
            {
                firstRun = false;
                return true;// intial run, parameter settings as loaded
            }

            bool permutationSuccessfull = false;
            // Example: with two parameters of 2 values each, the calls after the first give (1,0),
            // (0,1) and (1,1), and the next call ends the sweep.
            for (int i = 0; i < incrementingParameters.Count; i++)// increment at least 1 parameter, if not increment first parameter add again and increment the next one(same procedure as for multiplication)
            {
                IncrementingParameter incrPara = incrementingParameters[i];
                if (!incrPara.increment())
                {
                    permutationSuccessfull = true;// increment successfull without overflow, apply permutated parameter settings outside of this loop immediatly return true
                    break;
                }
                // With no swept parameters the loop never runs and false is returned, but
                // endReached stays false.
                if(i == incrementingParameters.Count - 1)//last parameter overflowed -> no more parameter choices
                {
                    endReached = true;
                    return false;
                }
            }
            return permutationSuccessfull;
        }
    }
}
