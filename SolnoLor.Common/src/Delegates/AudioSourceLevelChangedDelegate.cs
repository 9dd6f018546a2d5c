/*
 * A callback that reports a new audio level as a float.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Delegates
{
    public delegate void AudioSourceLevelChangedDelegate(float level);
}
