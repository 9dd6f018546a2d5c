/*
 * Models an articulation symbol on a voice entry and the per-type defaults it starts from. The
 * constructor looks up its type in the static Defaults table and copies the group, the preferred
 * and alternate placement and symbol, and two flags saying whether the mark changes duration or
 * volume. The Placement setter is the only way to swap between preferred and alternate symbol, and
 * setBoundingBox later replaces the detached default box with one under a graphical voice entry.
 * ArticulationComparer treats articulations as equal by type alone, and ArticulationDefaults is
 * the struct stored in the table.
 */
using System.Collections.Generic;
using SolnoLor;

using SolnoLor.RenderingCommon;
using SolnoLor.RenderingCommon.Graphical;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.PsImplementation;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.Interfaces;

namespace MusicalScore.VoiceData
{
    //! <summary>
    //! To represent an articulation symbol like staccato.
    //!
    //! Its PositionAndShape holds the positions and sizes needed to draw it.
    //! </summary>
    public class Articulation : IGraphical, IPlayable
    {

        /// <summary>
        /// Starts with no parent; setBoundingBox replaces it once a graphical voice entry exists.
        /// </summary>
        public BoundingBox PositionAndShape { get; set; } =
                     new BoundingBox(null, null, false);

        /// <summary>
        /// Get or set the VoiceEntry owning this Articulation.
        /// </summary>
        public VoiceEntry VoiceEntry { get; set; } = null;

        /// <summary>
        /// Backing field for Placement; the constructor sets it to the preferred placement so it
        /// agrees with Symbol.
        /// </summary>
        private ArticulationPlacement hiddenPlacement = ArticulationPlacement.none;

        //! <summary>
        //! Construct an Articulation object of the given type, taking its
        //! initial values from the Defaults table.
        //! </summary>
        //! <param name="baseId">the articulation type</param>
        public Articulation(ArticulationEnum baseId)
        {
            // Set first because the Defaults lookup below uses it.
            BaseId = baseId;

            // Dictionary indexer: a type with no entry in Defaults throws KeyNotFoundException
            // here.
            ArticulationDefaults AD = Defaults[BaseId];
            // Bit tests on the type's flags: staccato carries Modifiers.Duration, giving
            // IsDurationModifier true and IsVolumeModifier false; accent gives the reverse.
            IsDurationModifier = ((AD.Modifiers & Modifiers.Duration) == Modifiers.Duration);
            IsVolumeModifier = ((AD.Modifiers & Modifiers.Volume) == Modifiers.Volume);
            GraphGroupId = AD.GraphGroupId;
            PreferredPlacement = AD.PreferredPlacement;
            PreferredSymbol = AD.PreferredSymbol;
            AlternatePlacement = AD.AlternatePlacement;
            AlternateSymbol = AD.AlternateSymbol;
            // Symbol starts at the preferred one, matching hiddenPlacement on the next line.
            Symbol = AD.PreferredSymbol;
            hiddenPlacement = AD.PreferredPlacement;
        }


        /// <summary>
        /// Builds a placeholder of type none, which the isNull extension reports as true.
        /// </summary>
        public Articulation() : this(ArticulationEnum.none) { }

        /// <summary>
        /// Replaces PositionAndShape with a box under the voice entry's box, built from the current
        /// Symbol; only staccato gets the extra EngravingRules scaling, so staccatissimo and
        /// spiccato are built without it.
        /// </summary>
        public void setBoundingBox(GraphicalVoiceEntry gve)
        {
            if (BaseId == ArticulationEnum.staccato)
            {
                PositionAndShape = new PsBoundingBox(gve.PositionAndShape, this.Symbol, this,
                                        EngravingRules.Rules.StaccatoScalingFactor);
            }
            else
            {
                PositionAndShape = new PsBoundingBox(gve.PositionAndShape, this.Symbol, this);
            }
        }

        //!<summary>
        //! these are the initial values for each articulation type.
        //! </summary>
        public static readonly Dictionary<ArticulationEnum, ArticulationDefaults> Defaults =
                                    new Dictionary<ArticulationEnum, ArticulationDefaults>() {
            {ArticulationEnum.none,
                new ArticulationDefaults() },
            {ArticulationEnum.staccato,
                new ArticulationDefaults(ArticulationGraphGroup.staccato,
                                         ArticulationPlacement.NearNotehead,
                                         MusicSymbol.DOT, Modifiers.Duration) },
            {ArticulationEnum.staccatissimo,
                new ArticulationDefaults(ArticulationGraphGroup.staccato,
                                         ArticulationPlacement.NearNotehead,
                                         MusicSymbol.SPICCATO, Modifiers.Duration )},
	        {ArticulationEnum.spiccato,
                new ArticulationDefaults(ArticulationGraphGroup.staccato,
                                         ArticulationPlacement.NearNotehead,
                                         MusicSymbol.SPICCATO, Modifiers.Duration) },
            {ArticulationEnum.tenuto,
                new ArticulationDefaults(ArticulationGraphGroup.staccato,
                                         ArticulationPlacement.NearNotehead,
                                         MusicSymbol.TENUTO, Modifiers.Duration) },
            {ArticulationEnum.accent,
                new ArticulationDefaults(ArticulationGraphGroup.accent,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.MARCATO, Modifiers.Volume) },
            {ArticulationEnum.strongaccent,
                new ArticulationDefaults(ArticulationGraphGroup.accent,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.MARCATISSIMO,
                                         ArticulationPlacement.BelowStaff,
                                         MusicSymbol.INVERTED_MARCATISSIMO, Modifiers.Volume ) },
            {ArticulationEnum.stopped,
                new ArticulationDefaults(ArticulationGraphGroup.bowing,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.LEFTHAND_PIZZICATO, Modifiers.none) },
            {ArticulationEnum.naturalharmonic,
                new ArticulationDefaults(ArticulationGraphGroup.bowing,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.NATURAL_HARMONIC, Modifiers.none) },
            {ArticulationEnum.snappizzicato,
                new ArticulationDefaults(ArticulationGraphGroup.bowing,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.SNAP_PIZZICATO, Modifiers.none) },
            {ArticulationEnum.upbow,
                new ArticulationDefaults(ArticulationGraphGroup.bowing,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.INVERTED_MARCATISSIMO, Modifiers.none) },
            {ArticulationEnum.downbow,
                new ArticulationDefaults(ArticulationGraphGroup.bowing,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.DOWN_BOW, Modifiers.none) },
            {ArticulationEnum.fermata,
                new ArticulationDefaults(ArticulationGraphGroup.fermata,
                                         ArticulationPlacement.AboveStaff,
                                         MusicSymbol.FERMATA,
                                         ArticulationPlacement.BelowStaff,
                                         MusicSymbol.INVERTED_FERMATA, Modifiers.Duration ) },
            {ArticulationEnum.breathmark,
                new ArticulationDefaults(ArticulationGraphGroup.breathmark,
                                         ArticulationPlacement.BesideNote,
                                         MusicSymbol.BREATH_MARK, Modifiers.none) },
            {ArticulationEnum.caesura,
                new ArticulationDefaults(ArticulationGraphGroup.caesura,
                                         ArticulationPlacement.BesideNote,
                                         MusicSymbol.Caesura, Modifiers.none) } };


        /// <summary>
        /// Fixed at construction; ArticulationComparer and isNull look only at this.
        /// </summary>
        public ArticulationEnum BaseId { get; }
        /// <summary>
        /// Both flags come from one Defaults entry and never change; fermata, for instance, is a
        /// duration modifier.
        /// </summary>
        public bool IsVolumeModifier { get; }
        public bool IsDurationModifier { get; }

        /// <summary>
        /// Groups related marks: staccato, staccatissimo, spiccato and tenuto all share the
        /// staccato group in Defaults.
        /// </summary>
        public ArticulationGraphGroup GraphGroupId { get; }

        /// <summary>
        /// Setting the same value is a no-op. A type whose AlternatePlacement is none accepts no
        /// change, since its placement already equals the preferred one. Otherwise only the
        /// preferred or alternate value is taken, and Symbol follows it: a fermata set to
        /// BelowStaff shows INVERTED_FERMATA, back to AboveStaff shows FERMATA. Any other value
        /// goes to invalidPlacementWarning and leaves placement and symbol unchanged.
        /// </summary>
        public ArticulationPlacement Placement
        {
            get
            {
                return hiddenPlacement;
            }
            set
            {
                if (value == hiddenPlacement) return;

                if (AlternatePlacement == ArticulationPlacement.none)
                {
                    if (value != PreferredPlacement)
                    {
                        invalidPlacementWarning("invalid attempt to change Placement");
                    }
                }
                else
                {
                    // Placement and symbol always change together: strongaccent goes from
                    // MARCATISSIMO above to INVERTED_MARCATISSIMO below.
                    if (value == PreferredPlacement)
                    {
                        hiddenPlacement = value;
                        Symbol = PreferredSymbol;
                    }
                    else if (value == AlternatePlacement)
                    {
                        hiddenPlacement = value;
                        Symbol = AlternateSymbol;
                    }
                    else
                    {
                        invalidPlacementWarning("unknown Placement");
                    }
                }
            }
        }
        /// <summary>
        /// Changed only by the constructor and the Placement setter.
        /// </summary>
        public MusicSymbol Symbol { get; private set; }

        /// <summary>
        /// Copied from Defaults and fixed; Placement checks requested values against these.
        /// </summary>
        private ArticulationPlacement PreferredPlacement{ get; }
        private MusicSymbol PreferredSymbol { get; }
        /// <summary>
        /// None here means the type has a single fixed placement.
        /// </summary>
        private ArticulationPlacement AlternatePlacement{ get; }
        private MusicSymbol AlternateSymbol { get; }

        private void invalidPlacementWarning(string msg)
        {
        }
    }  // end class Articulation


    /// <summary>
    /// This class is useful when comparing articulations by nothing but the
    /// method of articulation.
    /// </summary>
    public class ArticulationComparer : IEqualityComparer<Articulation>
    {
        /// <summary>
        /// Equality by type alone: two staccato marks on different notes compare equal.
        /// </summary>
        public bool Equals(Articulation x, Articulation y)
        {
            return x.BaseId == y.BaseId;
        }
        /// <summary>
        /// Hashes the same field Equals compares, so equal articulations share a hash code.
        /// </summary>
        public int GetHashCode(Articulation obj)
        {
            return obj.BaseId.GetHashCode();
        }
    }  // end class ArticulationComparer


    /// <summary>
    /// A holder struct for some rendering rules that depend on the
    /// articulation type.
    /// </summary>
    public struct ArticulationDefaults
    {
        /// <summary>
        /// Construct from raw data for the Articulation.Defaults
        /// dictionary, without an alternate placement.
        /// </summary>
        /// <param name="group">the graphical group</param>
        /// <param name="placement">the preferred placement</param>
        /// <param name="symbol">the preferred symbol</param>
        /// <param name="modifier">what besides pitch is modified</param>
        public ArticulationDefaults(ArticulationGraphGroup group,
                                    ArticulationPlacement placement,
                                    MusicSymbol symbol,
                                    Modifiers modifier = Modifiers.none)
                : this(group, placement, symbol, ArticulationPlacement.none,
                      MusicSymbol.Unused_first_Symbol, modifier) { }
        /// <summary>
        /// Full form; the shorter constructor forwards here with AlternatePlacement none and
        /// AlternateSymbol Unused_first_Symbol, and Articulation.Placement reads that none as
        /// having no alternate.
        /// </summary>
        public ArticulationDefaults(ArticulationGraphGroup group,
                                    ArticulationPlacement placement,
                                    MusicSymbol symbol,
                                    ArticulationPlacement altPlacement,
                                    MusicSymbol altSymbol,
                                    Modifiers modifier = Modifiers.none)
        {
            // Articulation tests the Duration and Volume bits of this value separately.
            Modifiers = modifier;
            GraphGroupId = group;
            PreferredPlacement = placement;
            PreferredSymbol = symbol;
            AlternatePlacement = altPlacement;
            AlternateSymbol = altSymbol;
        }

        /// <summary>
        /// This is the graphical group of the articulation.
        /// </summary>
        public ArticulationGraphGroup GraphGroupId { get; }

        /// <summary>
        /// This is the preferred place (above/below staff/note/whatever.)
        /// </summary>
        public ArticulationPlacement PreferredPlacement { get; }

        /// <summary>
        /// This is the preferred symbol(for example, does this eyeglasses picture mean
        /// "legatissimo" or "natural harmonic")
        /// </summary>
        public MusicSymbol PreferredSymbol { get; }

        /// <summary>
        /// The alternate placement, or ArticulationPlacement.none if there is none.
        /// </summary>
        public ArticulationPlacement AlternatePlacement { get; }

        /// <summary>
        /// Unused_first_Symbol when the entry was built without an alternate placement.
        /// </summary>
        public MusicSymbol AlternateSymbol { get; }

        /// <summary>
        /// Which things besides pitch does this articulation modify?
        /// </summary>
        public Modifiers Modifiers { get; }
    }  // end struct ArticulationDefaults
}  // end namespace MusicalScore.VoiceData
