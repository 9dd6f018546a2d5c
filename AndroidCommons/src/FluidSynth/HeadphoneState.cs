/*
 * Headphone connection state, where -1 means it has not been determined.
 */
namespace AndroidCommons.FluidSynth
{
    internal enum HeadphoneState
    {
        Unknown = -1,
        Unplugged = 0,
        Plugged = 1
    }
}
