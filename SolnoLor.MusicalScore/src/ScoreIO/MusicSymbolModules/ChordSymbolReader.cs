/*
 * Parses a MusicXML harmony element into a ChordSymbolContainer that holds the root, the kind, an
 * optional bass, an optional degree and the active key. Each parse failure is added to the sheet's
 * temporary error list and logged. A bad root or bass step, or a bad or missing degree part, drops
 * the whole chord by returning null. A bad alter value only leaves that accidental at NONE. The
 * kind defaults to major and is taken from the first kind element that parses.
 */
using System;
using System.Reflection;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    internal static class ChordSymbolReader
    {
        /// <summary>
        /// Returns null when root, kind or root-step is missing.
        /// </summary>
        internal static ChordSymbolContainer readChordSymbol(IXmlElement xmlNode, MusicSheet musicSheet,
            KeyInstruction activeKey)
        {
            var meth = MethodBase.GetCurrentMethod();
            var rootNode = xmlNode.element("root");
            var kindNode = xmlNode.element("kind");
            if (rootNode == null || kindNode == null)
                return null;

            var rootStepNode = rootNode.element("root-step");
            var rootAlterNode = rootNode.element("root-alter");

            if (rootStepNode == null)
                return null;

            NoteEnum rootenum;
            try
            {
                // The step letter must match a NoteEnum member name exactly after trimming,
                // because this Enum.Parse overload is case-sensitive.
                rootenum = (NoteEnum)Enum.Parse(typeof(NoteEnum), rootStepNode.Value.Trim());
            }
            catch (Exception e)
            {
                var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                    "Invalid chord symbol");
                musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name, warning, e);
                return null;
            }

            var rootAccidental = AccidentalEnum.NONE;
            if (rootAlterNode != null)
            {
                try
                {
                    // The alter value is read as an integer and cast straight to AccidentalEnum,
                    // so it maps to whichever member has that number. If the read fails, the
                    // accidental stays NONE and reading continues.
                    rootAccidental = (AccidentalEnum)StringToNumberConverter.toInteger(rootAlterNode.Value);
                }
                catch (Exception e)
                {
                    var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                        "Invalid chord symbol");
                    musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                    Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name, warning,
                        e);
                }
            }

            // The root is stored in octave 1, but playback later rebuilds it in octave 0 and uses
            // only its note and accidental.
            var rootPitch = new Pitch(rootenum, 1, rootAccidental);

            var kindEnum =
                ChordSymbolEnum.major; // this is the default as specified in musicxml standard if no other symbol is present.
            // Every kind element is tried in order, and the loop stops at the first one that
            // parses. Empty ones are skipped and failing ones are logged, so if none parse, the
            // major default stays.
            var kindNodes = xmlNode.elements("kind");
            foreach (var kindElem in kindNodes)
            {
                // Hyphens are removed to match enum names, e.g. "major-seventh" becomes
                // "majorseventh".
                var symbolText = kindElem.Value.Trim().Replace("-", "");
                if (string.IsNullOrEmpty(symbolText))
                    continue;
                try
                {
                    kindEnum = (ChordSymbolEnum)Enum.Parse(typeof(ChordSymbolEnum), symbolText);
                    if (kindEnum == ChordSymbolEnum.other)
                    {
                        // For kind other, the text attribute can still name a basic triad: "-"
                        // gives minor, "+" augmented and "°" diminished. Any other text, or no
                        // attribute, leaves other.
                        var cordtext = kindElem.attribute("text");
                        if (cordtext != null)
                            switch (cordtext.Value)
                            {
                                case "-":
                                    kindEnum = ChordSymbolEnum.minor;
                                    break;
                                case "+":
                                    kindEnum = ChordSymbolEnum.augmented;
                                    break;
                                case "°":
                                    kindEnum = ChordSymbolEnum.diminished;
                                    break;
                            }
                    }

                    break;
                }
                catch (Exception e)
                {
                    var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                        "Invalid chord symbol");
                    musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                    Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name, warning,
                        e);
                }
            }


            Pitch bassPitch = null;
            var bassNode = xmlNode.element("bass");
            if (bassNode != null)
            {
                var bassStepNode = bassNode.element("bass-step");
                var bassAlterNode = bassNode.element("bass-alter");

                // A bass element without a bass-step defaults to C.
                NoteEnum bassPitchInt = NoteEnum.C;
                if (bassStepNode != null)
                {
                    try
                    {
                        bassPitchInt = (NoteEnum)Enum.Parse(typeof(NoteEnum), bassStepNode.Value.Trim());
                    }
                    catch (Exception e)
                    {
                        var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                            "Invalid chord symbol");
                        musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                        Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name,
                            warning, e);
                        // A bass step that fails to parse discards the whole chord symbol, not
                        // just the bass.
                        return null;
                    }
                }

                var bassAccidental = AccidentalEnum.NONE;
                if (bassAlterNode != null)
                {
                    try
                    {
                        bassAccidental = (AccidentalEnum)StringToNumberConverter.toInteger(bassAlterNode.Value);
                    }
                    catch (Exception e)
                    {
                        var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                            "Invalid chord symbol");
                        musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                        Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name,
                            warning, e);
                    }
                }

                bassPitch = new Pitch(bassPitchInt, 1, bassAccidental);
            }

            Degree chordDegree = null;
            // Only the first degree element is read.
            var degreeNode = xmlNode.element("degree");
            if (degreeNode != null)
            {
                var degreeValueNode =
                    degreeNode.element(
                        "degree-value");
                var degreeAlterNode =
                    degreeNode.element(
                        "degree-alter"); //Number depicting the half-tone distance from the chord note to the actual played degree chord note
                var degreeTypeNode =
                    degreeNode.element("degree-type"); //Text depiction of the action see ChordDegreeText
                // All three degree parts are required; if any one is missing, the whole chord
                // symbol is discarded, not just the degree.
                if (degreeValueNode == null || degreeAlterNode == null || degreeTypeNode == null)
                    return null;

                int degreeValue;
                try
                {
                    degreeValue = StringToNumberConverter.toInteger(degreeValueNode.Value.Trim());
                }
                catch (Exception e)
                {
                    var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                        "Invalid chord symbol");
                    musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                    Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name, warning,
                        e);
                    return null;
                }

                AccidentalEnum degreeAccidental;
                try
                {
                    degreeAccidental = (AccidentalEnum)StringToNumberConverter.toInteger(degreeAlterNode.Value);
                }
                catch (Exception e)
                {
                    var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                        "Invalid chord symbol");
                    musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                    Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name, warning,
                        e);
                    return null;
                }

                ChordDegreeText degreeType;
                try
                {
                    // The type text is lower-cased before it is matched against ChordDegreeText
                    // names.
                    degreeType = (ChordDegreeText)Enum.Parse(typeof(ChordDegreeText),
                        degreeTypeNode.Value.Trim().ToLower());
                }
                catch (Exception e)
                {
                    var warning = TextTranslation.translateText("ReaderErrorMessages/ChordSymbolError",
                        "Invalid chord symbol");
                    musicSheet.SheetErrors.addErrorMessageInTempList(warning);
                    Logger.DefaultLogger.logError(LogLevel.ERROR, meth.DeclaringType.Name + ": " + meth.Name, warning,
                        e);
                    return null;
                }

                chordDegree = new Degree(degreeValue, degreeAccidental, degreeType);
            }

            return new ChordSymbolContainer(rootPitch, kindEnum, bassPitch, chordDegree, activeKey);
        }
    }
}
