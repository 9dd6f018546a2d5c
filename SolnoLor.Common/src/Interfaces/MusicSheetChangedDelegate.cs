/*
 * Callback passing a client and its current music sheet.
 */
namespace SolnoLor.Common.Interfaces
{
    public delegate void MusicSheetChangedDelegate(ISolnoLorPlaybackClient client, IMusicSheet currentMusicSheet);
}
