/*
 * Translates between written and sounding pitch for transposing instruments. transposeDictionary
 * gives each instrument's offset in semitones, where positive means it sounds higher than written,
 * and getSemitones exposes that number. createTransposingInstrumentsList turns the offsets into a
 * display list of instrument, localized name and a "written as C4, sounding as ..." text.
 * getTransposingInstruments builds that list on first use and caches it in a static field.
 * getTransposeInfo produces the same kind of text for any semitone count and serves the Original
 * entry, whose offset comes from the instrument rather than from the dictionary.
 */
using System.Collections.Generic;
using SolnoLor.Common.Interfaces;

namespace GalmeTix.Helpers
{
    public class TransposingInstrumentsHelper
    {
        // 24 semitones == 2 octave --> 2 octaves higher
        private const int twoOctavesUpper = 24;
        // 12 semitones == 1 octave --> 1 octave higher
        private const int oneOctaveUpper = 12;
        // 7 semitones --> in G, a fifth higher
        private const int inGUpper = 7;
        // 3 semitones --> in E♭
        private const int inEbUpper = 3;

        // 2 semitones --> in B♭ a major second lower
        private const int inBbLower = -2;
        // 3 semitones --> in A a minor third lower
        private const int inALower = -3;
        // 5 semitones --> in G
        private const int inGLower = -5;
        // 7 semitones --> in F
        private const int inFLower = -7;
        // 9 semitones --> in E♭
        private const int inEbLower = -9;
        // 12 semitones == 1 octave --> 1 octave lower
        private const int oneOctaveLower = -12;
        // 14 semitones --> in B♭ an octave and a major second lower
        private const int inBbLower2Octaves = -14; // B♭2
        // 21 semitones --> in E♭ an octave and a major sixth lower
        private const int inEbLower2Octaves = -21; // E♭2
        // 26 semitones --> in B♭ two octaves and a major second lower
        private const int inBbLower3Octaves = -26; // B♭1

        /// <summary>
        /// Pitch classes 0 to 11, counted up from C and spelled with flats. getTransposeInfo
        /// indexes this only with a value already normalized into that range, so every key it asks
        /// for is present.
        /// </summary>
        private static Dictionary<int, string> semitoneToNoteDict = new Dictionary<int, string>()
        {
            {0, "C" },
            {1, "D♭" },
            {2, "D" },
            {3, "E♭" },
            {4, "E" },
            {5, "F" },
            {6, "G♭" },
            {7, "G" },
            {8, "A♭" },
            {9, "A" },
            {10, "B♭" },
            {11, "B" }
        };

        /// <summary>
        /// Semitones from written to sounding pitch per instrument; for example, Horn is -7, so a
        /// written C4 sounds as F3. TransposingInstrument.Original has no entry, so getSemitones
        /// and createListEntry throw KeyNotFoundException for it. A new instrument must be added
        /// here before it can appear in the list.
        /// </summary>
        private static Dictionary<TransposingInstrument, int> transposeDictionary = new Dictionary<TransposingInstrument, int>()
        {
            {TransposingInstrument.NonTransposing, 0 },
            {TransposingInstrument.Glockenspiel, twoOctavesUpper },
            {TransposingInstrument.Piccolo, oneOctaveUpper },
            {TransposingInstrument.Recorder, oneOctaveUpper },
            {TransposingInstrument.Celesta, oneOctaveUpper },
            {TransposingInstrument.Xylophone, oneOctaveUpper },
            {TransposingInstrument.Tenor, oneOctaveLower},
            {TransposingInstrument.Guitar, oneOctaveLower},
            {TransposingInstrument.BassGuitar, oneOctaveLower},
            {TransposingInstrument.DoubleBass, oneOctaveLower},
            {TransposingInstrument.BassFlute, oneOctaveLower},
            {TransposingInstrument.Contrabasson, oneOctaveLower},
            {TransposingInstrument.EbClarinet, inEbUpper },
            {TransposingInstrument.EbTrumpet, inEbUpper },
            {TransposingInstrument.SopranoCornet, inEbUpper },
            {TransposingInstrument.SopraninoSax, inEbUpper },
            {TransposingInstrument.AltoSax, inEbLower },
            {TransposingInstrument.TenorHorn, inEbLower },
            {TransposingInstrument.BaritoneSax, inEbLower2Octaves },
            {TransposingInstrument.EnglishHorn, inFLower },
            {TransposingInstrument.Horn, inFLower },
            {TransposingInstrument.WagnerTuba, inFLower },
            {TransposingInstrument.BassetHorn, inFLower },
            {TransposingInstrument.TrebleFlute, inGUpper },
            {TransposingInstrument.AltoFlute, inGLower },
            {TransposingInstrument.SopranoClarinet, inALower },
            {TransposingInstrument.BbClarinet, inBbLower },
            {TransposingInstrument.SopranoSax, inBbLower },
            {TransposingInstrument.BbTrumpet, inBbLower },
            {TransposingInstrument.Cornet, inBbLower },
            {TransposingInstrument.Flugelhorn, inBbLower },
            {TransposingInstrument.BassClarinetGerman, inBbLower },
            {TransposingInstrument.BbMarchingHorn, inBbLower },
            {TransposingInstrument.BassClarinetFrench, inBbLower2Octaves },
            {TransposingInstrument.TenorSax, inBbLower2Octaves },
            {TransposingInstrument.Euphonium, inBbLower2Octaves },
            {TransposingInstrument.BassSax, inBbLower3Octaves }
        };

        /// <summary>
        /// Cache returned by getTransposingInstruments. It is null until the first call, after
        /// which the same list instance is handed to every caller.
        /// </summary>
        static List<(TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote)> transposingInstrumentsList;
        #region public methods
        /// <summary>
        /// Throws KeyNotFoundException for any instrument missing from transposeDictionary,
        /// including Original.
        /// </summary>
        public static int getSemitones(TransposingInstrument instrument)
        {
            return transposeDictionary[instrument];
        }

        /// <summary>
        /// Callers share the returned list, so adding or removing entries changes what later
        /// callers and getTransposingInstrumentName see.
        /// </summary>
        public static List<(TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote)> getTransposingInstruments()
        {
            if (transposingInstrumentsList == null)
            {
                transposingInstrumentsList = createTransposingInstrumentsList();
            }
            return transposingInstrumentsList;
        }

        /// <summary>
        /// The order of these calls is the display order: NonTransposing first, then instruments
        /// from the highest offset (+24) down to the lowest (-26). Resource strings are read once
        /// here, so the cached list keeps whatever names they returned on the first call. Original
        /// is not part of this list; createOriginalInstrumentEntry builds it separately.
        /// </summary>
        private static List<(TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote)> createTransposingInstrumentsList()
        {
            List<(TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote)> toReturn = new List<(TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote)>();
            // NonTransposing is added first so it heads the list.
            toReturn.Add(createListEntry(TransposingInstrument.NonTransposing, Resources.transposingInstruments_strings.TransposingInstruments_NonTransposingInstrument));
            // interval up
            toReturn.Add(createListEntry(TransposingInstrument.Glockenspiel, Resources.transposingInstruments_strings.TransposingInstruments_Glockenspiel));
            toReturn.Add(createListEntry(TransposingInstrument.Piccolo, Resources.transposingInstruments_strings.TransposingInstruments_Piccolo));
            toReturn.Add(createListEntry(TransposingInstrument.Recorder, Resources.transposingInstruments_strings.TransposingInstruments_Recorder));
            toReturn.Add(createListEntry(TransposingInstrument.Celesta, Resources.transposingInstruments_strings.TransposingInstruments_Celesta));
            toReturn.Add(createListEntry(TransposingInstrument.Xylophone, Resources.transposingInstruments_strings.TransposingInstruments_Xylophone));
            toReturn.Add(createListEntry(TransposingInstrument.TrebleFlute, Resources.transposingInstruments_strings.TransposingInstruments_TrebleFlute));
            toReturn.Add(createListEntry(TransposingInstrument.EbClarinet, Resources.transposingInstruments_strings.TransposingInstruments_EbClarinet));
            toReturn.Add(createListEntry(TransposingInstrument.EbTrumpet, Resources.transposingInstruments_strings.TransposingInstruments_EbTrumpet));
            toReturn.Add(createListEntry(TransposingInstrument.SopranoCornet, Resources.transposingInstruments_strings.TransposingInstruments_SopranoCornet));
            toReturn.Add(createListEntry(TransposingInstrument.SopraninoSax, Resources.transposingInstruments_strings.TransposingInstruments_SopraninoSax));
            toReturn.Add(createListEntry(TransposingInstrument.BbClarinet, Resources.transposingInstruments_strings.TransposingInstruments_BbClarinet));
            toReturn.Add(createListEntry(TransposingInstrument.SopranoSax, Resources.transposingInstruments_strings.TransposingInstruments_SopranoSax));
            toReturn.Add(createListEntry(TransposingInstrument.BbTrumpet, Resources.transposingInstruments_strings.TransposingInstruments_BbTrumpet));
            toReturn.Add(createListEntry(TransposingInstrument.Cornet, Resources.transposingInstruments_strings.TransposingInstruments_Cornet));
            toReturn.Add(createListEntry(TransposingInstrument.Flugelhorn, Resources.transposingInstruments_strings.TransposingInstruments_Flugelhorn));
            toReturn.Add(createListEntry(TransposingInstrument.BassClarinetGerman, Resources.transposingInstruments_strings.TransposingInstruments_BassClarinetGerman));
            toReturn.Add(createListEntry(TransposingInstrument.BbMarchingHorn, Resources.transposingInstruments_strings.TransposingInstruments_BbMarchingHorn));
            toReturn.Add(createListEntry(TransposingInstrument.SopranoClarinet, Resources.transposingInstruments_strings.TransposingInstruments_SopranoClarinet));
            toReturn.Add(createListEntry(TransposingInstrument.AltoFlute, Resources.transposingInstruments_strings.TransposingInstruments_AltoFlute));
            toReturn.Add(createListEntry(TransposingInstrument.EnglishHorn, Resources.transposingInstruments_strings.TransposingInstruments_EnglishHorn));
            toReturn.Add(createListEntry(TransposingInstrument.Horn, Resources.transposingInstruments_strings.TransposingInstruments_Horn));
            toReturn.Add(createListEntry(TransposingInstrument.WagnerTuba, Resources.transposingInstruments_strings.TransposingInstruments_WagnerTuba));
            toReturn.Add(createListEntry(TransposingInstrument.BassetHorn, Resources.transposingInstruments_strings.TransposingInstruments_BassetHorn));
            toReturn.Add(createListEntry(TransposingInstrument.AltoSax, Resources.transposingInstruments_strings.TransposingInstruments_AltoSax));
            toReturn.Add(createListEntry(TransposingInstrument.TenorHorn, Resources.transposingInstruments_strings.TransposingInstruments_TenorHorn));
            toReturn.Add(createListEntry(TransposingInstrument.Tenor, Resources.transposingInstruments_strings.TransposingInstruments_Tenor));
            toReturn.Add(createListEntry(TransposingInstrument.Guitar, Resources.transposingInstruments_strings.TransposingInstruments_Guitar));
            toReturn.Add(createListEntry(TransposingInstrument.BassGuitar, Resources.transposingInstruments_strings.TransposingInstruments_BassGuitar));
            toReturn.Add(createListEntry(TransposingInstrument.DoubleBass, Resources.transposingInstruments_strings.TransposingInstruments_DoubleBass));
            toReturn.Add(createListEntry(TransposingInstrument.BassFlute, Resources.transposingInstruments_strings.TransposingInstruments_BassFlute));
            toReturn.Add(createListEntry(TransposingInstrument.Contrabasson, Resources.transposingInstruments_strings.TransposingInstruments_Contrabassoon));
            toReturn.Add(createListEntry(TransposingInstrument.BassClarinetFrench, Resources.transposingInstruments_strings.TransposingInstruments_BassClarinetFrench));
            toReturn.Add(createListEntry(TransposingInstrument.TenorSax, Resources.transposingInstruments_strings.TransposingInstruments_TenorSax));
            toReturn.Add(createListEntry(TransposingInstrument.Euphonium, Resources.transposingInstruments_strings.TransposingInstruments_Euphonium));
            toReturn.Add(createListEntry(TransposingInstrument.BaritoneSax, Resources.transposingInstruments_strings.TransposingInstruments_BaritoneSax));
            toReturn.Add(createListEntry(TransposingInstrument.BassSax, Resources.transposingInstruments_strings.TransposingInstruments_BassSax));
            return toReturn;
        }

        /// <summary>
        /// Builds the sounding-note text from a fixed table of case labels rather than from
        /// getTransposeInfo. An offset with no matching case leaves the text ending after "sounding
        /// as " with no note.
        /// </summary>
        static (TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote) createListEntry(TransposingInstrument instrument, string instrumentName)
        {
            // Every entry states what a written C4 sounds as; the switch below appends the note
            // name.
            string transposedNote = Resources.transposingInstruments_strings.TransposingInstruments_InfoWrittenAs + " C4, " + Resources.transposingInstruments_strings.TransposingInstruments_InfoSoundingAs + " ";
            // The case labels are the named offset constants, so a new constant used in
            // transposeDictionary needs its own case here to get a note.
            switch (transposeDictionary[instrument])
            {
                // +24 semitones, two octaves above C4: only the glockenspiel uses this.
                case twoOctavesUpper:
                    transposedNote += "C6";
                    break;
                // +12: piccolo, recorder, celesta and xylophone all sound an octave up.
                case oneOctaveUpper:
                    transposedNote += "C5";
                    break;
                case inGUpper:
                    transposedNote += "G4";
                    break;
                case inEbUpper:
                    transposedNote += "E♭4";
                    break;
                // NonTransposing maps to 0, so written and sounding pitch are the same.
                case 0:
                    transposedNote += "C4";
                    break;
                case inBbLower:
                    transposedNote += "B♭3";
                    break;
                case inALower:
                    transposedNote += "A3";
                    break;
                case inGLower:
                    transposedNote += "G3";
                    break;
                // -7: English horn, horn, Wagner tuba and basset horn, all in F.
                case inFLower:
                    transposedNote += "F3";
                    break;
                case inEbLower:
                    transposedNote += "Eb3";
                    break;
                // -12: every octave-lower instrument (tenor, guitar, bass guitar, double bass,
                // bass flute, contrabassoon) reads C3.
                case oneOctaveLower:
                    transposedNote += "C3";
                    break;
                case inBbLower2Octaves:
                    transposedNote += "B♭2";
                    break;
                // -21 is one octave (-12) plus a major sixth (-9) below C4, giving E♭2.
                case inEbLower2Octaves:
                    transposedNote += "E♭2";
                    break;
                // -26 is two octaves (-24) plus a whole tone (-2) below C4, giving B♭1.
                case inBbLower3Octaves:
                    transposedNote += "B♭1";
                    break;
                default:
                    break;
            }
            return (instrument, instrumentName, transposedNote);
        }

        /// <summary>
        /// Builds the entry for the sheet's own transposition. The offset comes from the
        /// instrument's SourceGivenTranspose and is formatted by getTransposeInfo, so it can show
        /// any semitone count, not only those in the fixed table.
        /// </summary>
        public static (TransposingInstrument transposingInstrument, string InstrumentName, string transposedNote) createOriginalInstrumentEntry(IInstrument instrument)
        {
            // Tagged with TransposingInstrument.Original, which never occurs in the cached list,
            // so callers can tell this entry apart.
            return (TransposingInstrument.Original, Resources.transposingInstruments_strings.TransposingInstruments_OriginalInstrument, getTransposeInfo(instrument.SourceGivenTranspose));
        }

        /// <summary>
        /// Splits the semitone count into whole octaves and a pitch class using floor division,
        /// then names the note relative to octave 4. For example, 7 gives G4, -12 gives C3 and 24
        /// gives C6.
        /// </summary>
        public static string getTransposeInfo(int semitones)
        {
            string info = Resources.transposingInstruments_strings.TransposingInstruments_InfoWrittenAs + " C4, " + Resources.transposingInstruments_strings.TransposingInstruments_InfoSoundingAs + " ";
            int octaves = semitones / oneOctaveUpper;
            int semitoneModuloOctave = semitones % oneOctaveUpper;
            // C# division truncates toward zero and % keeps the sign of the dividend, so a
            // negative remainder is moved into 0–11 by borrowing one octave. For example, -14
            // gives octaves -1 and remainder -2, corrected to 10 and -2, which is B♭2.
            if(semitoneModuloOctave < 0)
            {
                semitoneModuloOctave += oneOctaveUpper;
                octaves--;
            }
            info += semitoneToNoteDict[semitoneModuloOctave];
            // The octave number is relative to C4, so -2 octaves prints 2.
            info += (4 + octaves).ToString();
            return info;
        }

        /// <summary>
        /// Original returns the literal "Original" rather than the localized name used by
        /// createOriginalInstrumentEntry. For other values, Find returns the default tuple when
        /// nothing matches, so an instrument absent from the list yields a null name instead of an
        /// exception.
        /// </summary>
        public static string getTransposingInstrumentName(TransposingInstrument instrument)
        {
            if (instrument == TransposingInstrument.Original)
            {
                return "Original";
            }
            // This also triggers the lazy build of the list on first use.
            return getTransposingInstruments().Find(instr => instr.transposingInstrument == instrument).InstrumentName;
        }
        #endregion public methods
    }
}
