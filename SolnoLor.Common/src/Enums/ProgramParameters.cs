/*
 * Keys for program-wide settings such as audio input and key-shift permission.
 */
namespace SolnoLor.Common.Enums
{
    public enum ProgramParameters
    {
        AudioInput, AvailableAudioInputs, DynamicInstructionsImpact, TempoInstructionsImpact, AllowKeyShift, FollowingModeAvailable
    }
}
