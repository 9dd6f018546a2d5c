/*
 * Declares the creation calls through which layout code builds systems, staff lines, measures,
 * staff entries, voice entries, notes and their attached symbols. MusicSystemBuilder relies on it
 * for systems and staff lines and places them itself. Methods that return void leave their results
 * to be reached through the objects passed to them.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// Creates the graphical objects of one implementation, so the calculator works on any of them.
    /// </summary>
    public interface IGraphicalSymbolFactory
    {
        /// <summary>
        /// MusicSystemBuilder passes the number of systems already on the page, so the first system
        /// of a page gets index 0.
        /// </summary>
        MusicSystem createMusicSystem(GraphicalMusicPage page, int systemIndex);
        /// <summary>
        /// MusicSystemBuilder sets the position and width of the returned line and adds it to the
        /// system's StaffLines itself.
        /// </summary>
        StaffLine createStaffLine(MusicSystem parentSystem, Staff parentStaff);
        GraphicalMeasure createGraphicalMeasure(SourceMeasure sourceMeasure, Staff staff);
        GraphicalStaffEntry createStaffEntry(SourceStaffEntry sourceStaffEntry, GraphicalMeasure measure);
        GraphicalStaffEntry createGraceStaffEntry(GraphicalStaffEntry staffEntryParent, GraphicalMeasure measure);
        GraphicalVoiceEntry createVoiceEntry(VoiceEntry parentVoiceEntry, GraphicalStaffEntry parentStaffEntry);
        /// <summary>
        /// Optional parameter defaults on an interface are taken from the interface at the call
        /// site. A call through this type gets NONE and null even if an implementation declares
        /// other defaults.
        /// </summary>
        GraphicalNote createNote(Note note, GraphicalVoiceEntry graphicalVoiceEntry, ClefInstruction activeClef, OctaveEnum octaveShift = OctaveEnum.NONE, Fraction graphicalNoteLength = null);
        /// <summary>
        /// Same shape as createNote, with the same call-site defaults.
        /// </summary>
        GraphicalNote createGraceNote(Note note, GraphicalVoiceEntry graphicalVoiceEntry, ClefInstruction activeClef, OctaveEnum octaveShift = OctaveEnum.NONE, Fraction graphicalNoteLength = null);
        /// <summary>
        /// The grace flag lets an implementation size the accidental of a grace note differently
        /// from a normal one.
        /// </summary>
        void addGraphicalAccidental(GraphicalNote graphicalNote, Pitch pitch, bool grace);
        void createGraphicalTechnicalInstruction(TechnicalInstruction technicalInstruction, GraphicalStaffEntry graphicalStaffEntry);
        void createInStaffClef(GraphicalStaffEntry graphicalStaffEntry, ClefInstruction clefInstruction);
        /// <summary>
        /// transposeHalftones is passed through unchanged, as GraphicalChordSymbolContainer also
        /// takes it for its text.
        /// </summary>
        void createChordSymbol(SourceStaffEntry sourceStaffEntry, GraphicalStaffEntry graphicalStaffEntry, int transposeHalftones);
    }
}
