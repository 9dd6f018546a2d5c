/*
 * Maps an instrument's name to a MidiInstrument sound and, for drum parts, to a fixed key number.
 * On construction it searches the parent Instrument's name against a static table of lowercase
 * keywords in several languages, stores the match in MidiInstrumentId and stores the enum name in
 * Name. setMidiInstrument repeats that search with another type string and falls back to the
 * parent's name. SetMidiDrumKeyFromName works on its own: it runs a drum name through a chain of
 * keyword tests and writes FixedKey, which stays -1 when unused or unmatched. Any failure during
 * the table search ends in Acoustic_Grand_Piano.
 */
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using System;
using System.Reflection;

namespace SolnoLor.MusicalScore
{
    public class SubInstrument
    {
        /// <summary>
        /// Keys are matched as substrings, not whole words, so they must be lowercase. Several
        /// spellings map to one sound, and "unnamed" maps to the same piano as the default. Some
        /// keys lie inside others, such as "bass" in "contrabass", so one input can hit more than
        /// one entry.
        /// </summary>
        private static Dictionary<string, MidiInstrument> midiInstrument = new Dictionary<string, MidiInstrument>()
        {
            //see https://jazz-soft.net/demo/GeneralMidi.en.html
            //see also software s3m2mid, http://cd.textfiles.com/blackratdos/blackrat/zine-sources/source-reaper-2/S3M2MID%20v1.02.txt

            {"cello", MidiInstrument.Cello},
            {"violon-c", MidiInstrument.Cello},

            {"contrabass", MidiInstrument.Contrabass},
            {"kontrabass", MidiInstrument.Contrabass},

            {"clarinet", MidiInstrument.Clarinet},
            {"klarinette", MidiInstrument.Clarinet},

            {"flute", MidiInstrument.Flute},
            {"flöte", MidiInstrument.Flute},

            {"frenchhorn", MidiInstrument.Brass_Section},

            {"guitar", MidiInstrument.Electric_Guitar_jazz},
            {"gitarre", MidiInstrument.Electric_Guitar_jazz},

            {"harp", MidiInstrument.Orchestral_Harp}, // Sounds a bit like shot sound 
            {"harfe", MidiInstrument.Orchestral_Harp},

            {"oboe", MidiInstrument.Oboe},

            {"organ", MidiInstrument.Reed_Organ},
            {"orgue", MidiInstrument.Reed_Organ},
            {"orgel", MidiInstrument.Reed_Organ},

            {"piano", MidiInstrument.Acoustic_Grand_Piano},
            {"klavier", MidiInstrument.Acoustic_Grand_Piano},

            {"piccolo", MidiInstrument.Piccolo},
            {"strings", MidiInstrument.String_Ensemble_1},
            {"streicher", MidiInstrument.String_Ensemble_1},
            {"steeldrum", MidiInstrument.Steel_Drums},

            {"trombone", MidiInstrument.Trombone},
            {"posaune", MidiInstrument.Trombone},
            {"brass", MidiInstrument.Trombone},

            {"trumpet", MidiInstrument.Trumpet},
            {"trompete", MidiInstrument.Trumpet},
            {"tpt", MidiInstrument.Trumpet},

            {"tuba", MidiInstrument.Tuba},
            {"sax", MidiInstrument.Soprano_Sax},
            
            {"viola", MidiInstrument.Viola},
            {"bratsche", MidiInstrument.Viola},
            
            {"violin", MidiInstrument.Violin},
            {"violon.", MidiInstrument.Violin},
            
            {"woodblock", MidiInstrument.Woodblock},

            {"alt", MidiInstrument.Voice_Oohs},
            {"alto", MidiInstrument.Voice_Oohs},
            {"tenor", MidiInstrument.Voice_Oohs},
            {"bariton", MidiInstrument.Voice_Oohs},
            {"baritone", MidiInstrument.Voice_Oohs},
            {"bass", MidiInstrument.Voice_Oohs},
            {"sopran", MidiInstrument.Voice_Oohs},
            {"voice", MidiInstrument.Voice_Oohs},
            
            {"recorder", MidiInstrument.Recorder},
            {"blockflöte", MidiInstrument.Recorder},
            {"banjo", MidiInstrument.Banjo},
            
            {"drums", MidiInstrument.Percussion},
            {"percussion", MidiInstrument.Percussion},
            { "schlagzeug", MidiInstrument.Percussion},
            { "schlagwerk", MidiInstrument.Percussion},
            {"unnamed", MidiInstrument.Acoustic_Grand_Piano}
        };

        /// <summary>
        /// ParentInstrument must be assigned before parseMidiInstrument runs, because that method
        /// reads ParentInstrument.Name as its fallback. Here the type string and the fallback are
        /// the same name, so both passes of the search test the same text.
        /// </summary>
        public SubInstrument(Instrument parentInstrument)
        {
            ParentInstrument = parentInstrument;
            FixedKey = -1; // -1 -> unused
            MidiInstrumentId = parseMidiInstrument(ParentInstrument.Name);
            // Name takes the enum member's name; for example, a parent named "Klavier" gives
            // "Acoustic_Grand_Piano".
            Name = MidiInstrumentId.ToString();
            // Volume starts at 1, while Pan and IdString keep their default values of 0 and null.
            Volume = 1;
        }

        /// <summary>
        /// It seems to be only used in Build() (and generated the XML in save)
        /// </summary>
        public string IdString
        {
            get;
            set;
        }

        public MidiInstrument MidiInstrumentId { get; set; }

        public float Volume { get; set; }

        public float Pan { get; set; }

        /// <summary>
        /// For Drumsets - corresponds to the pitch in the XML, seems to be changed on reading an XML
        /// </summary>
        public int FixedKey { get; set; }

        /// <summary>
        /// The name of the sampler instrument.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Set once here and read by parseMidiInstrument for its fallback search.
        /// </summary>
        public Instrument ParentInstrument { get; }

        /// <summary>
        /// Only these five members count as piano; every other value returns false.
        /// </summary>
        public static bool isPianoInstrument(MidiInstrument instrument)
        {
            return
                instrument == MidiInstrument.Acoustic_Grand_Piano
                || instrument == MidiInstrument.Bright_Acoustic_Piano
                || instrument == MidiInstrument.Electric_Grand_Piano
                || instrument == MidiInstrument.Electric_Piano_1
                || instrument == MidiInstrument.Electric_Piano_2;
        }


        /// <summary>
        /// Runs the same keyword search on instrumentType, with the parent's name as fallback. Only
        /// MidiInstrumentId changes; Name keeps the value set in the constructor.
        /// </summary>
        public void setMidiInstrument(string instrumentType)
        {
            MidiInstrumentId = parseMidiInstrument(instrumentType);
        }

        /// <summary>
        /// Get the midi instrument depending on the instrumentType or the name of this parent instrument.
        /// </summary>
        /// <param name="instrumentType"></param>
        /// <returns>If the given instrumentType is unknown and there is no fallback available, this returns the default piano.</returns>
        private MidiInstrument parseMidiInstrument(string instrumentType)
        {
            // The type string is lowercased and trimmed, and each table entry is tested with
            // Contains; the first entry met whose key occurs in the string wins. For "Violoncello"
            // the key "cello" matches and Cello is returned. When a string holds two keys, as
            // "Alto Sax" holds "alto" and "sax", the result depends on the table's enumeration
            // order.
            try
            {
                if (!string.IsNullOrEmpty(instrumentType))
                {
                    string lowercaseType = instrumentType.ToLower().Trim();
                    KeyValuePair<string, MidiInstrument>[] midi = midiInstrument.ToArray();

                    foreach (KeyValuePair<string, MidiInstrument> item in midi)
                    {
                        if (lowercaseType.Contains(item.Key))
                        {
                            return item.Value;
                        }
                    }
                }

                // Reached when instrumentType is null or empty or contains no key; the parent's
                // name is then searched the same way.
                if (!string.IsNullOrEmpty(ParentInstrument.Name))
                {
                    string lowercaseName = ParentInstrument.Name.ToLower().Trim();
                    KeyValuePair<string, MidiInstrument>[] midi = midiInstrument.ToArray();

                    foreach (KeyValuePair<string, MidiInstrument> item in midi)
                    {
                        if (lowercaseName.Contains(item.Key))
                        {
                            return item.Value;
                        }
                    }
                }

                // Neither string contained a key, as with "Kazoo", so the piano is used.
                return MidiInstrument.Acoustic_Grand_Piano;
            }
            catch (Exception e)
            {
                // An exception in the search is logged with the type string and also yields the
                // piano, so the caller gets a value on every path.
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, string.Format("{0}: {1}", methodBase.DeclaringType.Name, methodBase.Name), "Instrument type: " + instrumentType + " Using default piano.", e);
                return MidiInstrument.Acoustic_Grand_Piano;
            }
        }

        /// <summary>
        /// Derived from MIDI instruments
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public int SetMidiDrumKeyFromName(string name)
        {
            // Lowercasing makes every test below case-insensitive. The branches are checked in
            // order and the first keyword found decides, so a name containing both "bass" and
            // "snare" takes the bass branch.
            name = name.ToLower();

            // Inside this branch "acoustic" picks 35 and anything else picks 36: "Acoustic Bass
            // Drum" gives 35, while "Bass Drum 1" gives 36.
            if (name.Contains("bass"))
            {
                if (name.Contains("acoustic"))
                {
                    FixedKey = 35;
                }
                else
                {
                    FixedKey = 36;
                }
            }
            else if (name.Contains("snare"))
            {
                if (name.Contains("acoustic"))
                {
                    FixedKey = 38;
                }
                else
                {
                    FixedKey = 40;
                }
            }
            else if (name.Contains("hat"))
            {
                // "open" is tested before "pedal", so "Open Pedal Hi-Hat" gives 46, and a hi-hat
                // name with neither word gives 42.
                if (name.Contains("open"))
                {
                    FixedKey = 46;
                }
                else if (name.Contains("pedal"))
                {
                    FixedKey = 44;
                }
                else
                {
                    FixedKey = 42;
                }

            }
            else if (name.Contains("tom"))
            {
                // "floor" and "mid" are tested before a bare "low", so "Low Floor Tom" gives 41
                // and "Low Mid Tom" gives 47, while "Low Tom" gives 45.
                if (name.Contains("floor"))
                {
                    if (name.Contains("low"))
                    {
                        FixedKey = 41;
                    }
                    else
                    {
                        FixedKey = 43;
                    }
                }
                else if (name.Contains("mid"))
                {
                    if (name.Contains("low"))
                    {
                        FixedKey = 47;
                    }
                    else
                    {
                        FixedKey = 48;
                    }
                }
                else if (name.Contains("low"))
                {
                    FixedKey = 45;
                }
                else if (name.Contains("5"))
                {
                    // Toms named by a digit and none of those words are tested from "5" down. "Tom
                    // 5" gives 41 and "Tom 1" gives 48, each digit landing on one of the keys used
                    // by the named toms above. A name such as "Tom 15" contains "5" and so gives
                    // 41.
                    FixedKey = 41;
                }
                else if (name.Contains("4"))
                {
                    FixedKey = 43;
                }
                else if (name.Contains("3"))
                {
                    FixedKey = 45;
                }
                else if (name.Contains("2"))
                {
                    FixedKey = 47;
                }
                else if (name.Contains("1"))
                {
                    FixedKey = 48;
                }
                else
                {
                    // A tom with no recognised word or digit, such as "High Tom", gets 50.
                    FixedKey = 50;
                }
                // Neue Zuweisungen unverifiziert

            }
            else if (name.Contains("crash"))
            {
                if (name.Contains("2"))
                {
                    // Only a "2" in the name selects 57; every other crash gets 49.
                    FixedKey = 57;
                }
                else
                {
                    FixedKey = 49;
                }
            }
            else if (name.Contains("ride"))
            {
                // "bell" is tested before "2", so "Ride Bell 2" gives 53.
                if (name.Contains("bell"))
                {
                    FixedKey = 53;
                }
                else if (name.Contains("2"))
                {
                    FixedKey = 59;
                }
                else
                {
                    FixedKey = 51;
                }
            }
            else if (name.Contains("chin"))
            {
                // The substring "chin" matches names such as "China Cymbal".
                FixedKey = 52;
            }
            else if (name.Contains("splash"))
            {
                FixedKey = 55;
            }
            else if (name.Contains("side"))
            {
                // This test comes after the snare branch, so "Side Snare" is caught by the snare
                // branch and gives 40.
                FixedKey = 37;
            }
            else if (name.Contains("tambourine"))
            {
                FixedKey = 54;
            }
            else if (name.Contains("cowbell"))
            {
                FixedKey = 56;
            }
            else
            {
                // No keyword matched, so FixedKey goes back to -1, the same marker the constructor
                // sets for unused. This overwrites any key set by an earlier call.
                FixedKey = -1;
            }

            // The key is both stored in FixedKey and returned, so callers can use either.
            return FixedKey;
        }
    }
}
