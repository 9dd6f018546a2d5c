/*
 * Models a single loudness marking such as p or ff. It parses the marking text into a dynamic
 * value and maps that value to a relative volume through a fixed table. It measures the printed
 * width by summing the glyph widths of the marking's letters, computing it on first access and
 * caching it. A static helper decides whether a piece of text names an instantaneous dynamic at
 * all.
 */
using SolnoLor.Common.Exceptions;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.MusicalScore.Graphical;
using SolnoLor.MusicalScore.Graphical.Expressions;
using SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules;
using System;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData.Expressions {

    public class InstantaniousDynamicExpression : AbstractExpression {
        /// <summary>
        /// Relative volumes expressed as fractions of 127, up to 1.0 for ffffff, with accent-type
        /// markings such as sf and fz all set to 63.5/127; f, for instance, maps to 92/127, about
        /// 0.72.
        /// </summary>
        public static readonly SortedDictionary<DynamicEnum, float> dynamicToRelativeVolumeDict = new SortedDictionary<DynamicEnum, float>() {
            {DynamicEnum.ffffff, 1.0f},
            {DynamicEnum.fffff, (float) 126/127},
            {DynamicEnum.ffff, (float) 125/127},
            {DynamicEnum.fff, (float) 124/127},
            {DynamicEnum.ff, (float) 108/127},
            {DynamicEnum.f, (float) 92/127},
            {DynamicEnum.mf, (float) 76/127},
            {DynamicEnum.sf, (float) 63.5 / 127},
            {DynamicEnum.sfp, (float) 63.5 / 127},
            {DynamicEnum.sfpp, (float) 63.5 / 127},
            {DynamicEnum.fp, (float) 63.5 / 127},
            {DynamicEnum.rf, (float) 63.5 / 127},
            {DynamicEnum.rfz, (float) 63.5 / 127},
            {DynamicEnum.sfz, (float) 63.5 / 127},
            {DynamicEnum.sffz, (float) 63.5 / 127},
            {DynamicEnum.fz, (float) 63.5 / 127},
            {DynamicEnum.mp, (float) 60/127 },
            {DynamicEnum.p, (float) 44/127 },
            {DynamicEnum.pp, (float) 28/127 },
            {DynamicEnum.ppp, (float) 12/127 },
            {DynamicEnum.pppp, (float) 10/127 },
            {DynamicEnum.ppppp, (float) 8/127 },
            {DynamicEnum.pppppp, (float) 6/127 }
        };

        private float length;

        /// <summary>
        /// Lowercasing lets "FF" parse as ff; text naming no DynamicEnum member makes Enum.Parse
        /// throw.
        /// </summary>
        public InstantaniousDynamicExpression(string dynamicExpression, float soundDynamics, PlacementEnum placement, int staffNumber) {
            //translates a string like "ff" to DynamicEnum
            this.DynEnum = (DynamicEnum)Enum.Parse(typeof(DynamicEnum), dynamicExpression.ToLower());
            this.SoundDynamic = soundDynamics;
            this.Placement = placement;
            this.StaffNumber = staffNumber;
        }

        public MultiExpression ParentMultiExpression { get; set; }

        public DynamicEnum DynEnum { get; set; }

        public float SoundDynamic { get; set; }

        public PlacementEnum Placement { get; set; }

        public int StaffNumber { get; set; }

        public float Length {
            get {
                // Zero marks the width as not yet computed, so a marking whose glyphs measure zero
                // is recomputed on every read.
                if (Math.Abs(length - 0) < 0.0001f) {
                    this.length = calculateLength();
                }
                return length;
            }
        }

        public float Volume {
            get {
                // Looks the dynamic up in the volume table; a DynEnum value without an entry there
                // throws KeyNotFoundException.
                return dynamicToRelativeVolumeDict[this.DynEnum];
            }
        }

        /// <summary>
        /// Recognised marking texts, compared as whole strings without regard to case.
        /// </summary>
        private static readonly List<string> listInstantaniousDynamics = new List<string>(new[] {
            "pppppp", "ppppp", "pppp", "ppp", "pp", "p", "ffffff", "fffff", "ffff", "fff", "ff", "f", "mf", "mp", "sf", "sfp", "sfpp", "fp", "rf", "rfz", "sfz", "sffz", "fz"
        });

        /// <summary>
        /// Returns false for null; otherwise the input must equal one of the listed texts, ignoring
        /// case, so "mf" matches but "mf dolce" does not.
        /// </summary>
        public static bool isInputStringInstantaniousDynamic(string inputString) {
            if (inputString == null) {
                return false;
            } else {
                if (isStringInStringList(listInstantaniousDynamics, inputString)) {
                    return true;
                } else {
                    return false;
                }
            }
        }

        /// <summary>
        /// Maps one letter class to its font glyph; only the six letters p, f, s, z, m and r have
        /// glyphs, and anything else throws.
        /// </summary>
        public MusicSymbol getInstantaniousDynamicSymbol(DynamicExpressionSymbolEnum expressionSymbolEnum) {
            switch (expressionSymbolEnum) {
                case DynamicExpressionSymbolEnum.p:
                    return MusicSymbol.P;

                case DynamicExpressionSymbolEnum.f:
                    return MusicSymbol.F;

                case DynamicExpressionSymbolEnum.s:
                    return MusicSymbol.S;

                case DynamicExpressionSymbolEnum.z:
                    return MusicSymbol.Z;

                case DynamicExpressionSymbolEnum.m:
                    return MusicSymbol.M;

                case DynamicExpressionSymbolEnum.r:
                    return MusicSymbol.R;

                default:
                    throw new ArgumentOutOfRangeException(nameof(expressionSymbolEnum));
            }
        }

        /// <summary>
        /// Classifies a single lowercase letter of a dynamic's name; any other character, including
        /// uppercase, throws InvalidEnumArgumentException.
        /// </summary>
        public DynamicExpressionSymbolEnum getDynamicExpressionSymbol(char c) {
            switch (c) {
                case 'p':
                    return DynamicExpressionSymbolEnum.p;

                case 'f':
                    return DynamicExpressionSymbolEnum.f;

                case 's':
                    return DynamicExpressionSymbolEnum.s;

                case 'z':
                    return DynamicExpressionSymbolEnum.z;

                case 'm':
                    return DynamicExpressionSymbolEnum.m;

                case 'r':
                    return DynamicExpressionSymbolEnum.r;

                default:
                    throw new InvalidEnumArgumentException("unknown DynamicExpressionSymbolEnum: " + c);
            }
        }

        /// <summary>
        /// Walks the enum name letter by letter, turning each letter into its glyph and adding that
        /// glyph's bounding-box width, so sfz measures width(S) + width(F) + width(Z).
        /// </summary>
        private float calculateLength() {
            var ret = 0f;
            var dynamicsString = this.DynEnum.ToString();

            for (int i = 0, len = dynamicsString.Length; i < len; i++) {
                char c = dynamicsString[i];
                var dynamicExpressionSymbolEnum = this.getDynamicExpressionSymbol(c);
                var instantaniousDynamicSymbol = this.getInstantaniousDynamicSymbol(dynamicExpressionSymbolEnum);
                var boundingBox = FontInfo.Info.getBoundingBox(instantaniousDynamicSymbol);

                ret += boundingBox.Width;
            }

            return ret;
        }
    }
}
