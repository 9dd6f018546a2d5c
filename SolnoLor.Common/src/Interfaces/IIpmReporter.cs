/*
 * Receives a practice-session result, passed by reference.
 */
#region using directives

using SolnoLor.Common.PracticeSessions;

#endregion

namespace SolnoLor.Common.Interfaces
{
public interface IIpmReporter
{
    void setIpmResult(ref PsIpmResult entry);
}
}
