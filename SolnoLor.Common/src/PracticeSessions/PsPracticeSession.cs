/*
 * A practice session that starts its clock when constructed and formats its elapsed time through
 * the session manager's shared duration formatter.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.PracticeSessions
{
    public class PsPracticeSession : PracticeSession
    {
        public PsPracticeSession()
        {
            Practices = new List<Practice>();
            Start = DateTime.UtcNow;
        }

        public string durationString(bool doubleDigitSeconds = false)
        {
            return SessionManager.durationString(Start, End, doubleDigitSeconds);
        }
    }
}
