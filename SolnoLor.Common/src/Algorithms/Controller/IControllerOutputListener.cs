namespace SolnoLor.Common.Algorithms.Controller
{
    /// <summary>
    /// Receives updates of the controller output value together with the value that was expected.
    /// </summary>
    public interface IControllerOutputListener
    {
        /// <summary>
        /// Will be called every time the outputValue of the controller changes.
        /// </summary>
        /// <param name="directlySet">true if outputvalue is directly set, false if it is computed with each taktValue() call</param>
        void outputChanged(bool directlySet, double currentValue, double expectedValue);
    }
}
