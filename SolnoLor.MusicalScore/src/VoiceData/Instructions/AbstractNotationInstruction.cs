/*
 * Base for instructions placed on a staff entry, holding that staff entry as parent. The
 * parameterless constructor leaves the parent null until Parent is set.
 */
namespace SolnoLor.MusicalScore.VoiceData.Instructions
{
    public abstract class AbstractNotationInstruction
    {
        protected SourceStaffEntry parent;

        protected AbstractNotationInstruction()
        {
        }

        protected AbstractNotationInstruction(SourceStaffEntry parent)
        {
            this.parent = parent;
        }

        public SourceStaffEntry Parent
        {
            get => parent;
            set => parent = value;
        }
    }
}
