/*
 * Three operating modes: following, MIDI or manual.
 */
namespace SolnoLor.Common.Enums
{
    public enum PsMode
    {
        Following,
        Midi,
        Manual,
    }
}
