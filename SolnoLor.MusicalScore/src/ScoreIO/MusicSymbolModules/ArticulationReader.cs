/*
 * Turns the articulation, technical, fermata and ornament children of a note element into score
 * objects. readArticulations gathers entries from the articulations and technical groups, plus any
 * fermata, into one list without duplicates. readOrnament builds at most one ornament container
 * and attaches accidental marks to it, using returnAccidentalEnum to map the mark text to an
 * AccEnum value. Unrecognized articulation names are logged and skipped, and reading goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.Graphical.NoteElements;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using Articulation = global::MusicalScore.VoiceData.Articulation;
using ArticulationEnum = global::MusicalScore.VoiceData.ArticulationEnum;
using ArticulationPlacement = global::MusicalScore.VoiceData.ArticulationPlacement;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    internal class ArticulationReader
    {
        /// <summary>
        /// Returns an empty list when node is null or has none of the groups. Otherwise
        /// articulation and technical entries come first, in document order, followed by at most
        /// one fermata.
        /// </summary>
        internal List<Articulation> readArticulations(IXmlElement node)
        {
            var Articulations = new List<Articulation>();
            if (node != null)
            {
                var nodA = node.element("articulations");
                var nodT = node.element("technical");
                var nodF = node.element("fermata");
                if (nodA != null || nodT != null)
                {
                    // Groups that are present but have no children are dropped, so the loop below
                    // only sees groups with content.
                    var nodes = new[] { nodA, nodT }.Where(x => x != null && x.elements().Any());
                    foreach (var nod in nodes)
                    {
                        foreach (var articulation in nod.elements())
                        {
                            var name = articulation.Name;
                            var e = ArticulationEnum.none;
                            // Element names are matched to enum members after hyphens are removed,
                            // e.g. "strong-accent" becomes "strongaccent". This TryParse overload
                            // is case-sensitive, so a name that differs only in case is not
                            // recognized.
                            if (Enum.TryParse(name.Replace("-", ""), out e))
                            {
                                var A = new Articulation(e);
                                // Only an explicit placement of "below" changes the placement.
                                // "above", any other value or no attribute keeps the placement set
                                // by the constructor.
                                if (articulation.attributes().Any() && articulation.attribute("placement") != null)
                                {
                                    if (articulation.attribute("placement").Value == "below")
                                    {
                                        A.Placement = ArticulationPlacement.BelowStaff;
                                    }
                                }
                                addToList(A);
                            }
                            else
                            {
                                var meth = System.Reflection.MethodBase.GetCurrentMethod();
                                var warning = TextTranslation.translateText("ReaderErrorMessages/NoteArticulationError", "Invalid note articulation.");
                                // Logged at DEBUG level only. The element is skipped and reading
                                // continues with the next child.
                                Logger.DefaultLogger.logError(LogLevel.DEBUG, meth.DeclaringType.Name + ": " + meth.Name, warning + " unrecognized name ='" + name + "'");
                            }
                        }
                    }
                }
                if (nodF != null)
                {
                    var A = new Articulation(ArticulationEnum.fermata);
                    // An inverted fermata goes below the staff. An upright or missing type keeps
                    // the constructor's placement.
                    if (nodF.attributes().Any() && nodF.attribute("type") != null)
                    {
                        if (nodF.attribute("type").Value == "inverted")
                        {
                            A.Placement = ArticulationPlacement.BelowStaff;
                        }
                    }
                    addToList(A);
                }
            }
            return Articulations;
            // Local helper that skips an articulation the list already contains. The check uses
            // the list's Contains, so what counts as a duplicate depends on how Articulation
            // compares for equality.
            void addToList(Articulation A)
            {
                if (!Articulations.Contains(A))
                {
                    Articulations.Add(A);
                }
            }
        }

        /// <summary>
        /// Returns null when ornamentsNode is null or holds none of the recognized ornament
        /// elements; in that case accidental marks are ignored.
        /// </summary>
        internal OrnamentContainer readOrnament(IXmlElement ornamentsNode)
        {
            OrnamentContainer ornamentContainer = null;
            if (ornamentsNode != null)
            {
                // Each match replaces the previous container, so when several ornaments are
                // present only the last one in this order survives. For example, a trill-mark
                // together with a mordent yields a Mordent container.
                if (ornamentsNode.element("trill-mark") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.Trill);
                if (ornamentsNode.element("turn") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.Turn);
                if (ornamentsNode.element("inverted-turn") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.InvertedTurn);
                if (ornamentsNode.element("delayed-turn") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.DelayedTurn);
                if (ornamentsNode.element("delayed-inverted-turn") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.DelayedInvertedTurn);
                if (ornamentsNode.element("mordent") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.Mordent);
                if (ornamentsNode.element("inverted-mordent") != null)
                    ornamentContainer = new OrnamentContainer(OrnamentEnum.InvertedMordent);

                if (ornamentContainer != null)
                {
                    var accidental = ornamentsNode.elements("accidental-mark");
                    if (accidental != null)
                    {
                        // placement is declared outside the loop, so a mark without a placement
                        // attribute inherits the placement of the mark before it. A first mark
                        // without the attribute defaults to Below.
                        var placement = PlacementEnum.Below;
                        var accidentalEnum = AccEnum.NONE;
                        foreach (var element in accidental.ToArray())
                        {
                            string placementInput = element.Value;
                            // The element's text, not an attribute, names the accidental; unknown
                            // text yields AccEnum.NONE.
                            accidentalEnum = returnAccidentalEnum(placementInput);

                            var Attribute = element.attribute("placement");
                            if (element.HasAttributes && Attribute != null)
                            {
                                placementInput = Attribute.Value;
                                if (placementInput == "above")
                                    placement = PlacementEnum.Above;
                                else if (placementInput == "below")
                                    placement = PlacementEnum.Below;
                            }

                            // A later mark with the same placement overwrites an earlier one, so
                            // at most one accidental is kept above and one below.
                            if (placement == PlacementEnum.Above)
                                ornamentContainer.AccidentalAbove = accidentalEnum;
                            else if (placement == PlacementEnum.Below)
                                ornamentContainer.AccidentalBelow = accidentalEnum;
                        }
                    }
                }
            }

            return ornamentContainer;
        }

        /// <summary>
        /// "sharp-sharp" and "double-sharp" both give DOUBLESHARP. Any other text, including null,
        /// matches no case and falls through to NONE.
        /// </summary>
        internal static AccEnum returnAccidentalEnum(string input)
        {
            switch (input)
            {
                case "natural":
                    return AccEnum.NATURAL;
                case "sharp":
                    return AccEnum.SHARP;
                case "sharp-sharp":
                case "double-sharp":
                    return AccEnum.DOUBLESHARP;
                case "flat":
                    return AccEnum.FLAT;
                case "flat-flat":
                    return AccEnum.FLATFLAT;
            }
            return AccEnum.NONE;
        }
    }
}
