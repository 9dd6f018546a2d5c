/*
 * Audio input states; Recording is an alias of Playing, value 1.
 */
namespace SolnoLor.Common.Interfaces
{
    public enum AudioInputState
    {
        Stopped,
        Playing,
        Paused,
        Recording = Playing,
    }
}
