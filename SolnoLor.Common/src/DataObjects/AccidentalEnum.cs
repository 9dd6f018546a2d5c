/*
 * Accidentals as semitone offsets from DOUBLEFLAT = -2 to DOUBLESHARP = 2; the other spellings
 * alias these five values.
 */
namespace SolnoLor.Common.DataObjects
{
    public enum AccidentalEnum
    {
        DOUBLEFLAT = -2,
        FLAT,
        NONE,
        SHARP,
        DOUBLESHARP,
        None = NONE, Flat = FLAT, Sharp = SHARP,
        FLAT_FLAT = DOUBLEFLAT, DOUBLE_SHARP = DOUBLESHARP,
    }
}
