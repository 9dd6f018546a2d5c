/*
 * Names the two kinds of default settings file the program tells apart.
 */
#region using directives


#endregion

namespace SolnoLor.Common.Enums
{
    public enum DefaultSolnoLorSettingsFilesEnum
    {
        Settings,
        ProgramSettings
    }
}
