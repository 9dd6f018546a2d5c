using System.Collections.Generic;

namespace SolnoLor.MusicalScore
{
    /// <summary>
    /// A node of the part-list tree: a bracketed group of instruments or groups, or (as the base
    /// of Instrument) a single part.
    /// </summary>
    public class InstrumentalGroup
    {
        public InstrumentalGroup(string name, MusicSheet musicSheet, InstrumentalGroup parent)
        {
            Name = name;
            this.musicSheet = musicSheet;
            Parent = parent;
        }

        protected readonly MusicSheet musicSheet;

        public string Name { get; set; }

        public InstrumentalGroup Parent { get; }

        public List<InstrumentalGroup> InstrumentalGroups { get; } = new List<InstrumentalGroup>();
    }
}
