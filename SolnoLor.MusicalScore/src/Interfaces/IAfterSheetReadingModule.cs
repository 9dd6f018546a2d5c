namespace SolnoLor.MusicalScore.Interfaces
{
    /// <summary>
    /// A step that runs on the completely read music sheet (dynamics, tempi, chords, corrections).
    /// </summary>
    public interface IAfterSheetReadingModule
    {
        void calculate(MusicSheet musicSheet);
    }
}
