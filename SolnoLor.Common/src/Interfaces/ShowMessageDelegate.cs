/*
 * Message callback; the topic defaults to Default and the data to null.
 */
using SolnoLor.Common.Enums;


namespace SolnoLor.Common.Interfaces
{
    public delegate void ShowMessageDelegate(MessageBoxType type, string text, MessageBoxTopic topic = MessageBoxTopic.Default, object data = null);
}
