/*
 * Start, pause and reset contract; it has no access modifier, so it is internal to its assembly.
 */
namespace SolnoLor.Common.Interfaces
{
    interface IRunnable
    {
        void start();

        void pause();

        void reset();
    }
}
