/*
 * Declares user alerts: a long or short single alert, and an awaitable call that shows several
 * messages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalmeTix.Interfaces
{
    public interface IMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
        Task MultipleAlertsAsync(List<string> messages);
    }
}
