using SolnoLor.Common.Interfaces;

namespace SolnoLor.Common.Parametrization.Permutation
{
    /// <summary>
    /// Base for parameter sweeps: it holds one working Parameters set, loaded from settings, which
    /// subclasses change step by step.
    /// </summary>
    public abstract class AbstractParameterPermutator
    {
        protected Parameters parameters;

        protected bool endReached = false;

        protected ISettings settings;

        /// <summary>
        /// Moves the working set to its next state; returns false when there are no more states.
        /// </summary>
        protected abstract bool permutateParameters();

        internal AbstractParameterPermutator(SolnoLor.Common.Interfaces.ISettings settings)
        {
            this.settings = settings;
            parameters = new Parameters();
            ParametersLoader.loadParameters(settings, parameters);
        }

        /// <summary>
        /// Gives a separate copy, so callers cannot change the working set.
        /// </summary>
        public Parameters GetParametersCopy()
        {
            Parameters copy = new Parameters();
            lock (parameters)
            {
                copy.copy(parameters);
            }
            return copy;
        }

        /// <summary>
        /// Sets the values of the given Parameters object to the inner pemutated parameters and thus also updates inner parameters state.
        /// Ensures that given Parameters != "parameters"
        /// </summary>
        /// <param name="varyingParameters"></param>
        /// <returns>false if no more permutations possible</returns>
        public bool setParameters(Parameters varyingParameters)
        {
            if (endReached)
            {
                return false;
            }
            // The lock keeps the permutation and the copy together, so a caller never gets a
            // half-updated set.
            lock (parameters)// only for ensuring that the returned value parameters remain unchanged in one genGroup generation(because asynchronous game behaviour)
            {
                if (!permutateParameters())//generate state of parameters
                {
                    return false;
                }

                varyingParameters.copy(parameters);
            }
            return true;
        }


    }
}
