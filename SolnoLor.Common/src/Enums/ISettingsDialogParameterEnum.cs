/*
 * Keys for the options handled by a settings dialog.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Enums
{
    public enum ISettingsDialogParameterEnum
    {
        DynamicInstructionsImpact, 
        TempoInstructionsImpact,
        AllowKeyShift,
        ShowKeyShift
    }
}
