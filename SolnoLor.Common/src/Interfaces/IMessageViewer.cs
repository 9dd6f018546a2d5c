/*
 * Exposes the delegate through which messages are shown.
 */
#region using directives

using SolnoLor.Common.Enums;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IMessageViewer
    {
        ShowMessageDelegate MessageOccurred { get; set; }
    }
}
