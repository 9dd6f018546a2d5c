/*
 * Severity of a message box: info, warning, error or debug.
 */
namespace SolnoLor.Common.Enums
{
    public enum MessageBoxType
    {
        Info, Warning, Error, Debug
    }
}
