/*
 * Turns tempo text from a score into a tempo kind and a quarter-note beats-per-minute value. The
 * static constructor builds two lookup tables from the label lists below. It keys them by the form
 * that AsKey() produces and fills DefaultValues with each instant tempo's
 * default speed. The instance constructor converts its label the same way, tries the instant-tempo
 * table first and then the tempo-change table, so a key present in both is read as an instant
 * tempo. isInputStringInstantaniousTempo runs the same two lookups without building an object, so
 * a caller can test a string before constructing.
 */
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolnoLor.MusicalScore.VoiceData.Expressions
{
    public class InstantaniousTempoExpression : AbstractTempoExpression
    {
        /// <summary>
        /// Stays none when the label is blank or found in neither table; otherwise the constructor
        /// sets inst or change.
        /// </summary>
        public TempoEnum TempoType { get; set; } = TempoEnum.none;
        /// <summary>
        /// The constructor sets at most one of InstSubType and ChangeSubType, matching TempoType;
        /// the other keeps none.
        /// </summary>
        public InstTempoEnum InstSubType { get; private set; } = InstTempoEnum.none;
        public ChangeTempoEnum ChangeSubType { get; private set; } = ChangeTempoEnum.none;
        /// <summary>
        /// Starts as the bpm given to the constructor and is replaced by the table default only
        /// when that bpm is 0 and the label is an instant tempo.
        /// </summary>
        public float QuarterBpm { get; set; } = 0f;
        /// <summary>
        /// Maps each instant tempo kind to its default bpm, plus an entry for none that holds
        /// moderato's value (106 with the table below).
        /// </summary>
        public static readonly SortedDictionary<InstTempoEnum, int> DefaultValues = new SortedDictionary<InstTempoEnum, int>();

        #region InstantaniousTempoExpression Static Members

        /// <summary>
        /// Key-form label to (kind, default bpm); several labels share one kind, e.g. "Andante" and
        /// "Gehend" both give (andante, 92). When two labels convert to the same key, the first one
        /// listed keeps the slot.
        /// </summary>
        private static readonly SortedDictionary<string, (InstTempoEnum type, int bpm)> DecoderInsts = new SortedDictionary<string, (InstTempoEnum type, int bpm)>();
        /// <summary>
        /// Key-form label to tempo-change kind; these entries carry no bpm, so a change never
        /// alters QuarterBpm.
        /// </summary>
        private static readonly SortedDictionary<string,ChangeTempoEnum> DecoderChanges = new SortedDictionary<string, ChangeTempoEnum>();


        /// <summary>
        /// Qualifier phrases in Italian and German that can accompany a tempo word; they are
        /// entered into neither decoder, so the constructor and isInputStringInstantaniousTempo do
        /// not recognise them.
        /// </summary>
        private static readonly List<string> AddonTempos = new List<string> {
            "aber nicht zu sehr", "ad libitum", "alla breve", "alla marcia", "amoroso", "amourös", "angemessen",
            "assai", "ausdrucksvoll", "behände", "bewegt", "cantabile", "con brio", "con dolore", "con espressione",
            "con fuoco", "con moto", "con spirito", "ein wenig", "entschlossen", "ersterbend", "espressivo",
            "flink", "freudig", "geistvoll", "gemäßigt", "gesanglich", "getragen", "gewichtig", "giocoso", "giusto",
            "gleichsam", "graziös", "grazioso", "heiter", "im angemessenen Zeitmaß", "klagend", "lesto", "liebevoll",
            "lieblich", "lugubre", "ma non troppo", "maestoso", "majestätisch", "marcato", "markant", "mehr",
            "mit Ausdruck", "mit Bewegung", "mit Feuer", "mit Grazie", "mit Leidenschaft", "mit Liebe", "mit Schmerz",
            "mit Schwung", "molto", "morendo", "mosso", "nachdrücklich", "nicht zu sehr", "non tanto", "piu", "poco",
            "quasi", "risoluto", "ruhig", "scherzando", "sehr", "sostenuto", "tempo giusto", "teneramente", "tranquillo",
            "traurig", "un poco", "verspielt", "viel", "zart", "zärtlich", "zupackend"
        };


        /// <summary>
        /// Source for DecoderInsts and DefaultValues, ordered slow to fast. Each kind may appear
        /// only once, because DefaultValues.Add throws on a repeated key, and moderato must stay
        /// listed since the static constructor reads its value.
        /// </summary>
        private static readonly List<(InstTempoEnum type, int bpm, string[] labels)> DefinitionsInsts = new List<(InstTempoEnum type, int bpm, string[] labels)> {
                (InstTempoEnum.larghissimo, 20, new [] { "Larghissimo", "Sehr breit", "very, very slow" } ),
                (InstTempoEnum.grave, 30, new [] { "Grave", "Schwer", "slow and solemn" } ),
                ( InstTempoEnum.piulento, 46, new [] { "più lento", "piu lento" }  ),
                (InstTempoEnum.lento, 48, new [] { "Lento", "Lent", "Langsam", "slowly" } ),
                ( InstTempoEnum.pocolento, 50, new [] { "poco lento" }  ),
                (InstTempoEnum.largo, 52, new [] { "Largo", "Breit", "broadly" } ),
                (InstTempoEnum.larghetto, 63, new [] { "Larghetto", "Etwas breit", "rather broadly" } ),
                (InstTempoEnum.adagio, 70, new [] { "Adagio", "slow and stately" } ),
                (InstTempoEnum.adagietto, 75, new [] { "Adagietto", "Ziemlich ruhig", "Ziemlich langsam", "rather slow" } ),
                (InstTempoEnum.andanteModerato, 88, new [] { "Andante moderato" } ),
                (InstTempoEnum.andante, 92, new [] { "Andante", "Gehend", "Schreitend", "at a walking pace" } ),
                (InstTempoEnum. andantino, 96, new [] { "Andantino" } ),
                (InstTempoEnum.moderato, 106, new [] { "Moderato", "Mäßig", "Modéré", "moderately" } ),
                (InstTempoEnum.allegretto, 112, new [] { "Allegretto", "fast" } ),
                (InstTempoEnum.allegroModerato, 118, new [] { "Allegro moderato" } ),
                (InstTempoEnum.allegro, 130, new [] { "Allegro", "Spiritoso", "Rapide", "Vite", "Rasch", "Schnell", "Fröhlich" } ),
                (InstTempoEnum.vivace, 140, new [] { "Vivace", "Lebhaft", "Lebendig", "lively and fast" } ),
                (InstTempoEnum.vivacissimo, 155, new [] { "Vivacissimo", "Sehr lebhaft", "Sehr lebendig" } ),
                (InstTempoEnum.allegrissimo, 170, new [] { "Allegrissimo", "very fast" } ),
                (InstTempoEnum.presto, 184, new [] { "Presto", "Sehr schnell", "Geschwind" } ),
                (InstTempoEnum.prestissimo, 200, new [] { "Prestissimo", "Äußerst schnell" } )
            };
        private static readonly List<(ChangeTempoEnum type, string[] labels)> ChangeTempos = new List<(ChangeTempoEnum type, string[] labels)> {
            (ChangeTempoEnum.atempo, new [] { "a tempo" } ),
            (ChangeTempoEnum.doppioMovimento, new[] { "doppio movimento" } ),
            (ChangeTempoEnum.tempoprimo, new[] { "tempo primo", "tempo 1", "tempo i" } ),
        };
        #endregion
        #region Constructor
        /// <summary>
        /// Placement, staff and bpm are stored before any lookup, so a blank or unknown label still
        /// gives a usable object with TempoType none. Example: "Andante" with bpm 0 gives inst,
        /// andante, QuarterBpm 92; with bpm 80 QuarterBpm stays 80. "tempo primo" gives change,
        /// tempoprimo, and QuarterBpm stays as given.
        /// </summary>
        public InstantaniousTempoExpression(MultiTempoExpression parentMultiTempoExpression, float bpm, PlacementEnum placement = PlacementEnum.Above, int staffNumber = 0, string label = "") {
            this.label = label;
            this.placement = placement;
            this.staffNumber = staffNumber;
            this.parentMultiTempoExpression = parentMultiTempoExpression;
            // Must use the same AsKey options as the static constructor, or lookups miss the table
            // keys.
            var label1 = this.label.AsKey();
            this.QuarterBpm = bpm; // embedded bpm value
            if (string.IsNullOrWhiteSpace(label)) {
                return;
            }

            bool findSubtypeForThisLabel = false;
            var findResultInsts = (InstTempoEnum.none, 0);
            if (label1.TryDecode(DecoderInsts, ref findResultInsts)) {
                TempoType = TempoEnum.inst;
                this.InstSubType = findResultInsts.Item1;
                // A nonzero bpm from the score takes precedence over the table default.
                if (bpm==0) {
                    QuarterBpm = findResultInsts.Item2;
                }
                findSubtypeForThisLabel = true;
            }
           
            ChangeTempoEnum findResultChanges = ChangeTempoEnum.none;
            // Skipped once an instant tempo matched, which gives the instant table priority.
            if (!findSubtypeForThisLabel && label1.TryDecode(DecoderChanges, ref findResultChanges)) {
                TempoType = TempoEnum.change;
                this.ChangeSubType = findResultChanges;
                findSubtypeForThisLabel = true;
            }
        }


        #endregion
        #region Public
        /// <summary>
        /// True when the key form of the string is in either decoder; null or empty gives false.
        /// Unlike the constructor, a whitespace-only string is not rejected up front and goes
        /// through both lookups.
        /// </summary>
        public static bool isInputStringInstantaniousTempo(string inputString) {
            if (string.IsNullOrEmpty(inputString)) {
                return false;
            }
            var inputKey = inputString.AsKey();
            var result = (InstTempoEnum.none, 0);
            if (inputKey.TryDecode<(InstTempoEnum type, int bpm)>(DecoderInsts, ref result)) {
                return true;
            }
            var result1 = ChangeTempoEnum.none;
            if (inputKey.TryDecode<ChangeTempoEnum>(DecoderChanges, ref result1)) {
                return true;
            }
            return false;
        }
        #endregion Public
        #region Static constructors
        /// <summary>
        /// Runs once before the type is first used, so both decoders and DefaultValues are complete
        /// before any constructor or isInputStringInstantaniousTempo call.
        /// </summary>
        static InstantaniousTempoExpression() 
        {
            foreach (var tempo in DefinitionsInsts)
            {
                if (tempo.bpm != 0)
                {
                    DefaultValues.Add(tempo.type, tempo.bpm);

                }

                foreach (var label in tempo.labels)
                {
                    var labelKey = label.AsKey();
                    // A repeated key is logged at low level and skipped instead of thrown, so the
                    // first label listed keeps its kind.
                    if (!DecoderInsts.ContainsKey(labelKey))
                    {
                        DecoderInsts.Add(labelKey, (tempo.type, tempo.bpm));
                    }
                    else
                    {
                        var message = $"DUP INST LABEL IGNORED {label}: {DecoderInsts[labelKey].type}, {tempo.type}";
                        var mb = MethodBase.GetCurrentMethod();
                        Logger.DefaultLogger.logError(
                                           LogLevel.Low,
                                           mb.DeclaringType.Name + ": " + mb.Name,
                                           message
                                       );
                    }
                }
            }
            // Must come after the loop because it reads moderato's entry; it throws if moderato is
            // absent.
            DefaultValues.Add(InstTempoEnum.none, DefaultValues[InstTempoEnum.moderato]);

            // Same first-wins handling of repeated keys as for instant tempos.
            foreach (var tempoChange in ChangeTempos) {
                foreach (var label in tempoChange.labels) 
                {
                    var labelKey = label.AsKey();
                    if (!DecoderChanges.ContainsKey(labelKey))
                    {
                        DecoderChanges.Add(labelKey, tempoChange.type);
                    }
                    else
                    {
                        var message = $"DUP CHANGES LABEL IGNORED {label}: {DecoderChanges[labelKey]}, {tempoChange.type}";
                        var mb = MethodBase.GetCurrentMethod();
                        Logger.DefaultLogger.logError(
                                           LogLevel.Low,
                                           mb.DeclaringType.Name + ": " + mb.Name,
                                           message
                                       );
                    }
                }
            }
            for (int i = 0; i < AddonTempos.Count; i++)
            {
                AddonTempos[i] = AddonTempos[i].AsKey();
            }
            AddonTempos.Sort();
        }

        #endregion Static constructors

    }
}
