/*
 * Callback for a sheet parameter change, with current and previous values as untyped objects.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public delegate void MusicSheetParameterChangedDelegate(ISolnoLorPlaybackClient client, MusicSheetParameters parameter, object currentValue, object previousValue);
}
