/*
 * Status codes where -1 means failure and 0 means success.
 */
namespace AndroidCommons.FluidSynth
{
    public enum FluidError
    {
        FLUID_FAILED = -1,
        FLUID_OK = 0
    }
}
