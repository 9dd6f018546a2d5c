/*
 * Classifies a text marking as one of a fixed set of moods by testing it against one small word
 * list per mood. isInputStringMood tells whether a string belongs to any list, so a caller can
 * decide before building a MoodExpression. The constructor stores label, placement and staff and
 * sets Mood once through setMoodType. Every test goes through isStringInStringList, which decides
 * how a label is compared with a list entry. Adding a mood takes a new list, a new test in both
 * isInputStringMood and setMoodType, and a MoodEnum member.
 */
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData.Expressions
{
    /// <summary>
    /// Holds one mood marking for a staff. Mood is derived from Label only at construction; both
    /// have public setters and are not kept in step afterwards.
    /// </summary>
    public class MoodExpression : AbstractExpression
    {
        /// <summary>
        /// Label must be assigned before setMoodType runs, because that method reads this.Label,
        /// not a parameter.
        /// </summary>
        public MoodExpression(string label, PlacementEnum placement, int staffNumber)
        {
            this.Label = label;
            this.Placement = placement;
            this.StaffNumber = staffNumber;

            // If the label is in no list, Mood keeps default(MoodEnum), the enum's zero value.
            this.setMoodType();
        }

        /// <summary>
        /// Changing Label later does not update Mood; setMoodType is private and called only from
        /// the constructor.
        /// </summary>
        public string Label { get; set; } 
        /// <summary>
        /// Set by setMoodType from Label, and can be overwritten directly through the public
        /// setter.
        /// </summary>
        public MoodEnum Mood { get; set; }
        /// <summary>
        /// Stored as given; this class does not check its range.
        /// </summary>
        public int StaffNumber { get; set; }
        public PlacementEnum Placement { get; set; }

        /// <summary>
        /// Tests the lists in alphabetical mood order and returns true on the first match, so the
        /// order has no effect on the answer. Null returns false at once; an empty string is not
        /// rejected here and runs through every test.
        /// </summary>
        public static bool isInputStringMood(string inputString)
        {
            if (inputString == null)
            {
                return false;
            }
            // The tests below differ only in the list. This set of lists must match the one in
            // setMoodType, or a word could be accepted here yet leave Mood at its default.
            if (isStringInStringList(listMoodAffettuoso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodAgitato, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodAnimato, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodAppassionato, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodBrillante, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodCantabile, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodDolce, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodEnergico, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodEroico, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodEspressivo, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodFurioso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodGiocoso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodGioioso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodGrandioso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodGrazioso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodLacrimoso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodLeggiero, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodMaestoso, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodMalinconico, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodMarcato, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodMarziale, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodMesto, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodMorendo, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodNobilmente, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodPatetico, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodPesante, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodSaltando, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodSautille, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodScherzando, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodSostenuto, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodSpiccato, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodTenerezza, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodTranquillamente, inputString))
            {
                return true;
            }
            if (isStringInStringList(listMoodTrionfante, inputString))
            {
                return true;
            }
            // Reached only when no list matched, e.g. for "allegro", a tempo label that appears in
            // none of these lists.
            return false;
        }

        /// <summary>
        /// Runs every test with no else, so a label that matches more than one list takes the mood
        /// of the last matching list. In the shown lists each word appears in only one list.
        /// Example: "dolce" is found only in listMoodDolce and sets Dolce; "lively" sets Animato.
        /// </summary>
        private void setMoodType()
        {
            if (isStringInStringList(listMoodAffettuoso, this.Label))
            {
                this.Mood = MoodEnum.Affettuoso;
            }
            if (isStringInStringList(listMoodAgitato, this.Label))
            {
                this.Mood = MoodEnum.Agitato;
            }
            if (isStringInStringList(listMoodAnimato, this.Label))
            {
                this.Mood = MoodEnum.Animato;
            }
            if (isStringInStringList(listMoodAppassionato, this.Label))
            {
                this.Mood = MoodEnum.Appassionato;
            }
            if (isStringInStringList(listMoodBrillante, this.Label))
            {
                this.Mood = MoodEnum.Brillante;
            }
            if (isStringInStringList(listMoodCantabile, this.Label))
            {
                this.Mood = MoodEnum.Cantabile;
            }
            if (isStringInStringList(listMoodDolce, this.Label))
            {
                this.Mood = MoodEnum.Dolce;
            }
            if (isStringInStringList(listMoodEnergico, this.Label))
            {
                this.Mood = MoodEnum.Energico;
            }
            if (isStringInStringList(listMoodEroico, this.Label))
            {
                this.Mood = MoodEnum.Eroico;
            }
            if (isStringInStringList(listMoodEspressivo, this.Label))
            {
                this.Mood = MoodEnum.Espressivo;
            }
            if (isStringInStringList(listMoodFurioso, this.Label))
            {
                this.Mood = MoodEnum.Furioso;
            }
            if (isStringInStringList(listMoodGiocoso, this.Label))
            {
                this.Mood = MoodEnum.Giocoso;
            }
            if (isStringInStringList(listMoodGioioso, this.Label))
            {
                this.Mood = MoodEnum.Gioioso;
            }
            if (isStringInStringList(listMoodGrandioso, this.Label))
            {
                this.Mood = MoodEnum.Grandioso;
            }
            if (isStringInStringList(listMoodGrazioso, this.Label))
            {
                this.Mood = MoodEnum.Grazioso;
            }
            if (isStringInStringList(listMoodLacrimoso, this.Label))
            {
                this.Mood = MoodEnum.Lacrimoso;
            }
            if (isStringInStringList(listMoodLeggiero, this.Label))
            {
                this.Mood = MoodEnum.Leggiero;
            }
            if (isStringInStringList(listMoodMaestoso, this.Label))
            {
                this.Mood = MoodEnum.Maestoso;
            }
            if (isStringInStringList(listMoodMalinconico, this.Label))
            {
                this.Mood = MoodEnum.Malinconico;
            }
            if (isStringInStringList(listMoodMarcato, this.Label))
            {
                this.Mood = MoodEnum.Marcato;
            }
            if (isStringInStringList(listMoodMarziale, this.Label))
            {
                this.Mood = MoodEnum.Marziale;
            }
            if (isStringInStringList(listMoodMesto, this.Label))
            {
                this.Mood = MoodEnum.Mesto;
            }
            if (isStringInStringList(listMoodMorendo, this.Label))
            {
                this.Mood = MoodEnum.Morendo;
            }
            if (isStringInStringList(listMoodNobilmente, this.Label))
            {
                this.Mood = MoodEnum.Nobilmente;
            }
            if (isStringInStringList(listMoodPatetico, this.Label))
            {
                this.Mood = MoodEnum.Patetico;
            }
            if (isStringInStringList(listMoodPesante, this.Label))
            {
                this.Mood = MoodEnum.Pesante;
            }
            if (isStringInStringList(listMoodSaltando, this.Label))
            {
                this.Mood = MoodEnum.Saltando;
            }
            if (isStringInStringList(listMoodSautille, this.Label))
            {
                this.Mood = MoodEnum.Sautillé;
            }
            if (isStringInStringList(listMoodScherzando, this.Label))
            {
                this.Mood = MoodEnum.Scherzando;
            }
            if (isStringInStringList(listMoodSostenuto, this.Label))
            {
                this.Mood = MoodEnum.Sostenuto;
            }
            if (isStringInStringList(listMoodSpiccato, this.Label))
            {
                this.Mood = MoodEnum.Spiccato;
            }
            if (isStringInStringList(listMoodTenerezza, this.Label))
            {
                this.Mood = MoodEnum.Tenerezza;
            }
            if (isStringInStringList(listMoodTranquillamente, this.Label))
            {
                this.Mood = MoodEnum.Tranquillamente;
            }
            // Last test, so Trionfante would replace any earlier mood for a label that matched
            // both lists.
            if (isStringInStringList(listMoodTrionfante, this.Label))
            {
                this.Mood = MoodEnum.Trionfante;
            }
        }


        /// <summary>
        /// One word list per mood, read by both isInputStringMood and setMoodType. They are static
        /// and shared by all instances, and nothing here changes them after type initialization.
        /// Declaration order differs from test order in places (Appassionato before Animato,
        /// Lacrimoso before Grandioso); this has no effect because each test names its list
        /// directly.
        /// </summary>
        private static List<string> listMoodAffettuoso = new List<string>() { 
            "affettuoso" 
        };

        private static List<string> listMoodAgitato = new List<string>() { 
            "agitato" 
        };

        private static List<string> listMoodAppassionato = new List<string>() { 
            "appassionato" 
        };

        /// <summary>
        /// The only list with two entries: the Italian term and the English "lively" both map to
        /// Animato. The longer phrase "lively and fast" is instead a vivace label in
        /// InstantaniousTempoExpression.
        /// </summary>
        private static List<string> listMoodAnimato = new List<string>() {
            "animato",
            "lively"
        };

        private static List<string> listMoodBrillante = new List<string>() { 
            "brillante" 
        };

        private static List<string> listMoodCantabile = new List<string>() { 
            "cantabile" 
        };

        private static List<string> listMoodDolce = new List<string>() { 
            "dolce" 
        };

        private static List<string> listMoodEnergico = new List<string>() { 
            "energico" 
        };

        private static List<string> listMoodEroico = new List<string>() { 
            "eroico" 
        };

        /// <summary>
        /// "espressivo" is also among the qualifier phrases in InstantaniousTempoExpression, which
        /// are not in its decoders. isInputStringInstantaniousTempo therefore returns false for it
        /// while this list can classify it as a mood. The same holds for cantabile, giocoso,
        /// grazioso, maestoso, marcato, morendo, scherzando and sostenuto.
        /// </summary>
        private static List<string> listMoodEspressivo = new List<string>() { 
            "espressivo" 
        };

        private static List<string> listMoodFurioso = new List<string>() { 
            "furioso" 
        };

        private static List<string> listMoodGiocoso = new List<string>() { 
            "giocoso" 
        };

        private static List<string> listMoodGioioso = new List<string>() { 
            "gioioso" 
        };

        private static List<string> listMoodLacrimoso = new List<string>() { 
            "lacrimoso" 
        };

        private static List<string> listMoodGrandioso = new List<string>() { 
            "grandioso" 
        };

        private static List<string> listMoodGrazioso = new List<string>() { 
            "grazioso" 
        };

        private static List<string> listMoodLeggiero = new List<string>() { 
            "leggiero" 
        };

        private static List<string> listMoodMaestoso = new List<string>() { 
            "maestoso" 
        };

        private static List<string> listMoodMalinconico = new List<string>() { 
            "malinconico" 
        };

        private static List<string> listMoodMarcato = new List<string>() { 
            "marcato" 
        };

        private static List<string> listMoodMarziale = new List<string>() { 
            "marziale" 
        };

        private static List<string> listMoodMesto = new List<string>() { 
            "mesto" 
        };

        private static List<string> listMoodMorendo = new List<string>() { 
            "morendo" 
        };

        private static List<string> listMoodNobilmente = new List<string>() { 
            "nobilmente" 
        };

        private static List<string> listMoodPatetico = new List<string>() { 
            "patetico" 
        };

        private static List<string> listMoodPesante = new List<string>() { 
            "pesante" 
        };

        /// <summary>
        /// Stored without the accent that MoodEnum.Sautillé carries. A label spelled with the
        /// accent matches only if isStringInStringList treats the two spellings as equal.
        /// </summary>
        private static List<string> listMoodSautille = new List<string>() { 
            "sautille" 
        };

        /// <summary>
        /// Declared after listMoodSautille but tested before it in both methods; the order has no
        /// effect while the two words stay distinct.
        /// </summary>
        private static List<string> listMoodSaltando = new List<string>() { 
            "saltando" 
        };

        private static List<string> listMoodScherzando = new List<string>() { 
            "scherzando" 
        };

        private static List<string> listMoodSostenuto = new List<string>() { 
            "sostenuto" 
        };

        private static List<string> listMoodSpiccato = new List<string>() { 
            "spiccato" 
        };

        private static List<string> listMoodTenerezza = new List<string>() { 
            "tenerezza" 
        };

        private static List<string> listMoodTranquillamente = new List<string>() { 
            "tranquillamente" 
        };

        private static List<string> listMoodTrionfante = new List<string>() { 
            "trionfante" 
        };

    }
}
