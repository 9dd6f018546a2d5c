/*
 * Graphical voice entry that, on construction, records itself as the PsVoiceEntry of its model
 * voice entry, linking the model back to its graphical counterpart.
 */
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation
{
    public class PsVoiceEntry : GraphicalVoiceEntry
    {
        public PsVoiceEntry(VoiceEntry parentVoiceEntry, GraphicalStaffEntry parentStaffEntry) :
            base(parentVoiceEntry, parentStaffEntry)
        {
            // Overwrites any earlier link, so the model points to the most recently built
            // graphical entry.
            ParentVoiceEntry.PsVoiceEntry = this;
        }
    }
}
