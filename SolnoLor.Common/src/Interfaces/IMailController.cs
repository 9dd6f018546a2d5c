/*
 * Configures mail servers and credentials, reports whether setup has happened, and sends messages.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IMailController
    {
        void setupMail(string smtp1, string smtp2, string user, string pass);

        bool isSetup();

        bool sendMail(string fromMail, string toMail, string subject, string body);
    }
}
