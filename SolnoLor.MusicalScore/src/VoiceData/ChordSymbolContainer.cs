/*
 * Builds chord-symbol text from a root pitch, a chord kind, an optional degree change and an
 * optional bass pitch, transposed when a calculator is available. calculateChordText copies the
 * stored key and transposes it, then transposes the pitches through the shared TransposeCalculator
 * on Graphical.MusicSheetCalculator. It appends the parts in a fixed order: root letter,
 * accidental, kind suffix, degree, then "/" and the bass. The suffixes come from two private
 * lookup methods.
 */
using MusicalScore.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.VoiceData
{
    public class ChordSymbolContainer
    {
        /// <summary>
        /// Values are stored as given; bassPitch and chordDegree may be null, and
        /// calculateChordText then leaves those parts out.
        /// </summary>
        public ChordSymbolContainer(Pitch rootPitch, ChordSymbolEnum chordKind, Pitch bassPitch, Degree chordDegree, KeyInstruction keyInstruction)
        {
            this.RootPitch = rootPitch;
            this.ChordKind = chordKind;
            KeyInstruction = keyInstruction;
            this.BassPitch = bassPitch;
            this.ChordDegree = chordDegree;
        }

        public Pitch RootPitch { get; }
        public ChordSymbolEnum ChordKind { get; }
        public Pitch BassPitch { get;  }
        public Degree ChordDegree { get; }
        public KeyInstruction KeyInstruction { get; }

        public static string calculateChordText(ChordSymbolContainer chordSymbol, int transposeHalftones)
        {
            var rootPitch = chordSymbol.RootPitch;
            // The key is copied because transposeKey overwrites the Key of the object it receives;
            // transposing the stored instance would change this symbol for later calls.
            var keyInstruction = new KeyInstruction(chordSymbol.KeyInstruction);
            // Without a calculator, the pitches are used untransposed and transposeHalftones has
            // no effect.
            if (Graphical.MusicSheetCalculator.TransposeCalculator != null)
            {
                // The key is transposed first because transposePitch reads its Key to pick sharp
                // or flat spelling; the bass below reuses the same transposed key.
                Graphical.MusicSheetCalculator.TransposeCalculator.transposeKey(ref keyInstruction, transposeHalftones);
                rootPitch = Graphical.MusicSheetCalculator.TransposeCalculator.transposePitch(chordSymbol.RootPitch, keyInstruction, transposeHalftones);
            }
            // The letter is the enum name. E.g. root C with SHARP, kind minor and a subtract
            // degree of 5 gives "C#m(omit5)".
            var rootPitchText = rootPitch.FundamentalNote.ToString();
            if (rootPitch.Accidental != 0)
            {
                rootPitchText += getTextForAccidental(rootPitch.Accidental);
            }
            rootPitchText += getTextFromChordKindEnum(chordSymbol.ChordKind);
            // Only one degree change is rendered. add gives text like "add9", alter puts the
            // alteration sign before the number (FLAT with 5 gives "♭5"), and subtract wraps the
            // number as "(omit5)".
            if (chordSymbol.ChordDegree != null)
            {
                switch (chordSymbol.ChordDegree.Text)
                {
                    case ChordDegreeText.add:
                        rootPitchText += "add";
                        rootPitchText += chordSymbol.ChordDegree.Value.ToString();
                        break;
                    case ChordDegreeText.alter:
                        if (chordSymbol.ChordDegree.Alteration != 0)
                        {
                            rootPitchText += getTextForAccidental(chordSymbol.ChordDegree.Alteration);
                        }
                        rootPitchText += chordSymbol.ChordDegree.Value.ToString();
                        break;
                    case ChordDegreeText.subtract:
                        rootPitchText += "(omit";
                        rootPitchText += chordSymbol.ChordDegree.Value.ToString();
                        rootPitchText += ")";
                        break;
                }
            }
            // The bass is appended after a slash, e.g. "C/E"; it is transposed with the same
            // copied key as the root.
            if (chordSymbol.BassPitch != null)
            {
                var bassPitch = chordSymbol.BassPitch;
                if (Graphical.MusicSheetCalculator.TransposeCalculator != null)
                {
                    bassPitch = Graphical.MusicSheetCalculator.TransposeCalculator.transposePitch(chordSymbol.BassPitch, keyInstruction, transposeHalftones);
                }
                rootPitchText += "/";
                rootPitchText += bassPitch.FundamentalNote.ToString();
                // getTextForAccidental returns an empty string for values it does not list, so a
                // natural bass adds nothing here.
                rootPitchText += getTextForAccidental(bassPitch.Accidental);
            }
            return rootPitchText;
        }

        /// <summary>
        /// Maps an accidental to its sign in chord text; double sharp becomes "x", and any value
        /// not listed, including NONE, gives an empty string.
        /// </summary>
        private static string getTextForAccidental(AccidentalEnum alteration)
        {
            var accidentalEnum = "";
            switch (alteration)
            {
                case AccidentalEnum.FLAT_FLAT:
                    accidentalEnum += "♭♭";
                    break;
                case AccidentalEnum.FLAT:
                    accidentalEnum += "♭";
                    break;
                case AccidentalEnum.SHARP:
                    accidentalEnum += "#";
                    break;
                case AccidentalEnum.DOUBLE_SHARP:
                    accidentalEnum += "x";
                    break;
            }
            return accidentalEnum;
        }

        /// <summary>
        /// Maps a chord kind to the suffix written after the root. major and any unlisted kind give
        /// an empty string, so a plain major chord shows as just the root, e.g. "C".
        /// </summary>
        private static string getTextFromChordKindEnum(ChordSymbolEnum kind)
        {
            var degRootPitchText = "";
            switch (kind)
            {
                case ChordSymbolEnum.major:
                    degRootPitchText += "";
                    break;
                case ChordSymbolEnum.minor:
                    degRootPitchText += "m";
                    break;
                case ChordSymbolEnum.augmented:
                    degRootPitchText += "aug";
                    break;
                case ChordSymbolEnum.diminished:
                    degRootPitchText += "dim";
                    break;
                case ChordSymbolEnum.dominant:
                    degRootPitchText += "7";
                    break;
                case ChordSymbolEnum.majorseventh:
                    degRootPitchText += "maj7";
                    break;
                case ChordSymbolEnum.minorseventh:
                    degRootPitchText += "m7";
                    break;
                case ChordSymbolEnum.diminishedseventh:
                    degRootPitchText += "°7";
                    break;
                case ChordSymbolEnum.augmentedseventh:
                    degRootPitchText += "+7";
                    break;
                case ChordSymbolEnum.halfdiminished:
                    degRootPitchText += "m7♭5";
                    break;
                case ChordSymbolEnum.majorminor:
                    degRootPitchText += "min(maj7)";
                    break;
                case ChordSymbolEnum.majorsixth:
                    degRootPitchText += "maj6";
                    break;
                case ChordSymbolEnum.minorsixth:
                    degRootPitchText += "m6";
                    break;
                case ChordSymbolEnum.dominantninth:
                    degRootPitchText += "9";
                    break;
                case ChordSymbolEnum.majorninth:
                    degRootPitchText += "maj9";
                    break;
                case ChordSymbolEnum.minorninth:
                    degRootPitchText += "m9";
                    break;
                case ChordSymbolEnum.dominant11th:
                    degRootPitchText += "11";
                    break;
                case ChordSymbolEnum.major11th:
                    degRootPitchText += "maj11";
                    break;
                case ChordSymbolEnum.minor11th:
                    degRootPitchText += "m11";
                    break;
                case ChordSymbolEnum.dominant13th:
                    degRootPitchText += "13";
                    break;
                case ChordSymbolEnum.major13th:
                    degRootPitchText += "maj13";
                    break;
                case ChordSymbolEnum.minor13th:
                    degRootPitchText += "m13";
                    break;
                case ChordSymbolEnum.suspendedsecond:
                    degRootPitchText += "sus2";
                    break;
                case ChordSymbolEnum.suspendedfourth:
                    degRootPitchText += "sus4";
                    break;
                case ChordSymbolEnum.power:
                    degRootPitchText += "5";
                    break;
                case ChordSymbolEnum.pedal:
                    degRootPitchText += "ped";
                    break;
            }
            return degRootPitchText;
        }
    }
}
