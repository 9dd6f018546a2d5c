namespace SolnoLor.Common.DataObjects
{
    /// <summary>
    /// The seven note steps; each value is the step's halftone above C.
    /// </summary>
    public enum NoteEnum
    {
        C = 0,
        D = 2,
        E = 4,
        F = 5,
        G = 7,
        A = 9,
        B = 11
    }
}
