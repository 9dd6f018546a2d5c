/*
 * Commands whose completion is reported through CommandProcessingCompletedDelegate.
 */
namespace SolnoLor.Common.Interfaces
{
    public enum CommandType
    {
        openMusicSheet,
        setMetronomeOnlyBPM       
    }
}
