/*
 * Running filter fed one value at a time. It returns a double output, can be reset, and reports
 * whether its buffer is full.
 */
namespace SolnoLor.Common.Statistics.Filter
{
    public interface IRunningFilter
    {
        double getOutput();

        double addNewValue(double value);

        void reset();

        bool bufferFilled();
    }
}
