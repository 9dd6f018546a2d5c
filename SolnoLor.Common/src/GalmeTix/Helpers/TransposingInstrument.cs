/*
 * Enumerates the instruments a part can be notated for, used by ISettableInstrument.NotateFor.
 * Every member has an explicit number: -1 is kept for leaving the part as written, 0 is
 * NonTransposing, and the named instruments run from 1 up to Custom at 37.
 */
namespace GalmeTix.Helpers
{
    public enum TransposingInstrument
    {
        Original = -1, // Do not transpose the original part
        NonTransposing = 0,
        Glockenspiel = 1,
        Piccolo = 2,
        Recorder = 3,
        Celesta = 4,
        Xylophone = 5,
        Tenor = 6,
        Guitar = 7,
        BassGuitar = 8,
        DoubleBass = 9,
        BassFlute = 10,
        Contrabasson = 11,
        EbClarinet = 12,
        EbTrumpet = 13,
        SopranoCornet = 14,
        SopraninoSax = 15,
        AltoSax = 16,
        TenorHorn = 17,
        BaritoneSax = 18,
        EnglishHorn = 19,
        Horn = 20,
        WagnerTuba = 21,
        BassetHorn = 22,
        TrebleFlute = 23,
        AltoFlute = 24,
        SopranoClarinet = 25,
        BbClarinet = 26,
        SopranoSax = 27,
        BbTrumpet = 28,
        Cornet = 29,
        Flugelhorn = 30,
        BassClarinetGerman = 31,
        BbMarchingHorn = 32,
        BassClarinetFrench = 33,
        TenorSax = 34,
        Euphonium = 35,
        BassSax = 36,
        /// <summary>
        /// Because every value is written out, adding or reordering members does not change the
        /// numbers of existing ones.
        /// </summary>
        Custom = 37
    }
}
