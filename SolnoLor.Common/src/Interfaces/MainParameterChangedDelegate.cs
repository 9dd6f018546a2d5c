/*
 * Callback for a program setting change, with current and previous values untyped.
 */
using SolnoLor.Common.Enums;

namespace SolnoLor.Common.Interfaces
{
    public delegate void MainParameterChangedDelegate(ISolnoLorPlaybackClient client, ProgramParameters settingType, object currentValue, object previousValue);
}
