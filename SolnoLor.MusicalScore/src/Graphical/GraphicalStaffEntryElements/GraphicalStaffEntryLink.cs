using System.Collections.Generic;
using System.Linq;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.Graphical.GraphicalStaffEntryElements
{
    /// <summary>
    /// The graphical staff entries of a voice entry that is shown on several staves, one slot per
    /// linked source staff entry in the link's order.
    /// </summary>
    public class GraphicalStaffEntryLink
    {
        public GraphicalStaffEntryLink(StaffEntryLink staffEntryLink)
        {
            GetStaffEntryLink = staffEntryLink;
            foreach (SourceStaffEntry unused in staffEntryLink.LinkStaffEntries)
                GraphicalLinkedStaffEntries.Add(null);
        }

        public StaffEntryLink GetStaffEntryLink { get; }
        public List<GraphicalStaffEntry> GraphicalLinkedStaffEntries { get; } = new List<GraphicalStaffEntry>();

        public bool isFilled()
        {
            return GraphicalLinkedStaffEntries.All(gse => gse != null);
        }

        /// <summary>
        /// The graphical voice entry of the linked voice entry within the given staff entry.
        /// </summary>
        public GraphicalVoiceEntry getLinkedVoiceEntry(PsStaffEntry staffEntry)
        {
            return staffEntry.GraphicalVoiceEntries.FirstOrDefault(gve => gve.ParentVoiceEntry == GetStaffEntryLink.GetVoiceEntry);
        }
    }
}
