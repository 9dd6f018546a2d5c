/*
 * A single-method contract for objects that can be paused on request.
 */
namespace SolnoLor.Common.Debug
{
    public interface IPausable
    {
        void pause();
    }
}
