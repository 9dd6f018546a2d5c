/*
 * Callback that delivers one pitch monitor result entry, with no client argument.
 */
using SolnoLor.Common.PracticeSessions;

namespace SolnoLor.Common.Interfaces
{
    public delegate void PitchMonitorResultDelegate(PsIpmResult currentEntry);
}
