/*
 * Message callback with its own header and button text, and a toast flag.
 */
using SolnoLor.Common.Enums;


namespace SolnoLor.Common.Interfaces
{
    public delegate void ShowIndividualizedMessageDelegate(MessageBoxType type, string text, string header, string buttonText, bool Toast);
}
