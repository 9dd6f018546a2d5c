/*
 * A recording entry added to the current practice when recording starts; its text form wraps the
 * default object text in square brackets.
 */
using System;
using System.Runtime.Serialization;

namespace SolnoLor.Common.PracticeSessions
{
    public class RecordEntry
    {
        public RecordEntry (DateTime start)
        {
        }

        public RecordEntry(SerializationInfo info, StreamingContext context)
        {
        }

        public override string ToString()
        {
            return String.Format("[RecordEntry {0}]", base.ToString());
        }
    }
}
