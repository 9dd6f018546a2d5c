using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData
{
    /// <summary>
    /// Links the staff entries over which one voice entry (a cross-staff chord) is spread.
    /// </summary>
    public class StaffEntryLink
    {
        public StaffEntryLink(VoiceEntry voiceEntry)
        {
            GetVoiceEntry = voiceEntry;
        }

        public VoiceEntry GetVoiceEntry { get; }
        public List<SourceStaffEntry> LinkStaffEntries { get; } = new List<SourceStaffEntry>();
    }
}
