/*
 * Turns one staff's MusicXML directions, and the dynamics inside a note's notations, into
 * expression objects stored on a SourceMeasure. Expressions at the same in-measure timestamp share
 * a container: a MultiExpression in the staff's list, or a MultiTempoExpression in the measure's
 * tempo list. For each element, readExpressionParameters must run first, because it stores the
 * placement, offset and sound values in fields that read and addOctaveShift then use. Two fields
 * carry state from element to element, the open continuous dynamic and the open octave shift; a
 * stop, a new start, a later dynamic (word crescendos only) or checkForOpenExpressions at the end
 * of the piece closes them.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Strings;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;
using MetronomeMark = MusicalScore.VoiceData.Expressions.MetronomeMark;

namespace SolnoLor.MusicalScore.ScoreIO.MusicSymbolModules
{
    /// <summary>
    /// Reads the expressions of one staff from MusicXML direction elements (and the dynamics in a
    /// note's notations): dynamics, wedges, metronome marks, octave shifts and words, which become
    /// tempo, dynamic, mood or unknown expressions. Wedges, word crescendos and octave shifts stay
    /// open until their stop (or the next dynamic, or the end of the piece).
    /// </summary>
    public class ExpressionReader
    {
        /// <summary>
        /// Index into measure.StaffLinkedExpressions for this reader's staff, fixed in the
        /// constructor, so each reader serves exactly one staff.
        /// </summary>
        private readonly int globalStaffIndex;
        /// <summary>
        /// Placement, offset and the two sound values are overwritten by every
        /// readExpressionParameters call and read by the read/addOctaveShift call that follows it.
        /// </summary>
        private PlacementEnum placement;
        private Fraction offset;
        private float soundTempo;
        private float soundDynamic;
        /// <summary>
        /// At most one crescendo or diminuendo is open at a time; startContinuousDynamic closes the
        /// previous one before opening a new one.
        /// </summary>
        private ContinuousDynamicExpression openContinuousDynamicExpression;
        /// <summary>
        /// Set by a "down" or "up" shift and cleared by a "stop" or by checkForOpenExpressions.
        /// </summary>
        private OctaveShift openOctaveShift;

        public ExpressionReader(MusicSheet musicSheet, Instrument instrument, int staffNumber)
        {
            // staffNumber counts from 1 within the instrument: if the instrument's first staff has
            // global index 4, staff 2 maps to 4 + 2 - 1 = 5.
            globalStaffIndex = musicSheet.getGlobalStaffIndexOfFirstStaff(instrument) + staffNumber - 1;
        }

        /// <summary>
        /// Reads placement, offset (in divisions) and the sound tempo and dynamics of the element
        /// that read() or addOctaveShift() handles next.
        /// </summary>
        public void readExpressionParameters(IXmlElement xmlNode, Instrument currentInstrument, int divisions, Fraction inSourceMeasureCurrentFraction,
            Fraction inSourceMeasureFormerFraction, int currentMeasureIndex, bool ignoreDivisionsOffset)
        {
            IXmlElement typeNode = xmlNode.Name == "note" ? xmlNode.element("notations").element("dynamics") : xmlNode.element("direction-type");
            // An attribute on the element itself takes precedence over one on its type node.
            IXmlAttribute placementAttribute = xmlNode.attribute("placement") ?? typeNode?.attribute("placement");
            if (placementAttribute == null && typeNode != null && xmlNode.Name != "note")
            {
                foreach (IXmlElement child in typeNode.elements())
                {
                    // Because of ??, the first child that has a placement attribute wins and later
                    // children cannot override it.
                    placementAttribute = placementAttribute ?? child.attribute("placement");
                }
            }
            bool isDynamic = typeNode != null && (xmlNode.Name == "note" || typeNode.element("dynamics") != null || typeNode.element("wedge") != null);
            // With no explicit placement, dynamics and wedges go below and everything else above;
            // any explicit value other than "above" counts as below.
            placement = placementAttribute != null ? (placementAttribute.Value == "above" ? PlacementEnum.Above : PlacementEnum.Below)
                : (isDynamic ? PlacementEnum.Below : PlacementEnum.Above);
            // Reset for every element, so one direction's offset never carries over to the next.
            offset = new Fraction(0, 1, 0, true);
            if (!ignoreDivisionsOffset && xmlNode.element("offset") != null && divisions > 0)
            {
                // MusicXML offsets are in divisions per quarter, so dividing by 4 * divisions
                // gives whole-note fractions: with divisions 2, an offset of 3 becomes 3/8, a
                // dotted quarter. The divisions > 0 test keeps the denominator non-zero.
                offset = new Fraction(StringToNumberConverter.toInteger(xmlNode.element("offset").Value), 4 * divisions, 0, true);
            }
            IXmlElement sound = xmlNode.element("sound");
            // Without a sound element, or without the attribute, the value is 0; soundTempo goes
            // into instantaneous tempo expressions and soundDynamic into instantaneous dynamics.
            soundTempo = sound != null && sound.attribute("tempo") != null ? (float)StringToNumberConverter.toNumber(sound.attribute("tempo").Value) : 0;
            soundDynamic = sound != null && sound.attribute("dynamics") != null ? (float)StringToNumberConverter.toNumber(sound.attribute("dynamics").Value) : 0;
        }

        /// <summary>
        /// Reads the expressions of a direction (or of a note's notations) at the given in-measure
        /// timestamp plus the direction's offset.
        /// </summary>
        public void read(IXmlElement directionNode, SourceMeasure currentMeasure, Fraction inSourceMeasureCurrentFraction)
        {
            Fraction timestamp = Fraction.plus(inSourceMeasureCurrentFraction, offset);
            // A negative offset can move the position before the measure start, e.g. 1/4 plus -3/8
            // gives -1/8, which is clamped to 0.
            if (timestamp.isNegative())
            {
                timestamp = new Fraction(0, 1, 0, true);
            }
            // A note yields one type node, its notations; a direction can have several
            // direction-type children, and each is handled in turn.
            IEnumerable<IXmlElement> typeNodes = directionNode.Name == "note" ? new[] { directionNode.element("notations") } : directionNode.elements("direction-type");
            foreach (IXmlElement typeNode in typeNodes)
            {
                IXmlElement dynamics = typeNode.element("dynamics");
                if (dynamics != null)
                {
                    foreach (IXmlElement dynamic in dynamics.elements())
                    {
                        // Standard dynamics are identified by element name (an ff element gives
                        // "ff"); other-dynamics carries its text as its value.
                        addInstantaniousDynamic(dynamic.Name == "other-dynamics" ? dynamic.Value : dynamic.Name, currentMeasure, timestamp);
                    }
                }
                IXmlElement wedge = typeNode.element("wedge");
                if (wedge != null && wedge.attribute("type") != null)
                {
                    string type = wedge.attribute("type").Value;
                    if (type == "crescendo" || type == "diminuendo")
                    {
                        // Only "crescendo" or "diminuendo" reach this Enum.Parse call, which maps
                        // the string to ContDynamicEnum by name.
                        startContinuousDynamic(new ContinuousDynamicExpression((ContDynamicEnum)Enum.Parse(typeof(ContDynamicEnum), type), placement, globalStaffIndex),
                            currentMeasure, timestamp);
                    }
                    else if (type == "stop")
                    {
                        // A stop closes whatever continuous dynamic is open, whether a wedge or a
                        // word crescendo.
                        closeOpenContinuousDynamic(currentMeasure, timestamp);
                    }
                }
                IXmlElement metronome = typeNode.element("metronome");
                // A metronome without a beat-unit is skipped; per-minute is passed as raw text and
                // may be null.
                if (metronome != null && metronome.element("beat-unit") != null)
                {
                    Fraction refLength = getBeatUnitLength(metronome);
                    MultiTempoExpression multiTempoExpression = getOrCreateMultiTempoExpression(currentMeasure, timestamp);
                    multiTempoExpression.addExpression(new MetronomeMark(multiTempoExpression, refLength, metronome.element("per-minute")?.Value, null, 0, placement, globalStaffIndex,
                        0, metronome.attribute("parentheses")?.Value == "yes"));
                }
                IXmlElement words = typeNode.element("words");
                if (words != null && !string.IsNullOrWhiteSpace(words.Value))
                {
                    // Trimmed, so the classification tests in readWords never see surrounding
                    // whitespace.
                    readWords(words.Value.Trim(), currentMeasure, timestamp);
                }
            }
        }

        /// <summary>
        /// Reads an octave-shift direction: "down"/"up" with size 8 or 15 starts a shift, "stop"
        /// ends the open one.
        /// </summary>
        public void addOctaveShift(IXmlElement directionNode, SourceMeasure currentMeasure, Fraction endTimestamp)
        {
            IXmlElement octaveShiftNode = directionNode.element("direction-type").element("octave-shift");
            string type = octaveShiftNode.attribute("type")?.Value;
            // Start and stop both attach to a container at the given timestamp plus the stored
            // direction offset.
            MultiExpression multiExpression = getOrCreateMultiExpression(currentMeasure, Fraction.plus(endTimestamp, offset));
            if (type == "down" || type == "up")
            {
                int size = octaveShiftNode.attribute("size") != null ? StringToNumberConverter.toInteger(octaveShiftNode.attribute("size").Value) : 8;
                // A missing size counts as 8; 15 maps to two octaves and any other size to one.
                openOctaveShift = new OctaveShift(type, (short)(size == 15 ? 2 : 1));
                openOctaveShift.StaffNumber = globalStaffIndex;
                openOctaveShift.ParentStartMultiExpression = multiExpression;
                multiExpression.OctaveShiftStart = openOctaveShift;
            }
            else if (type == "stop" && openOctaveShift != null)
            {
                openOctaveShift.ParentEndMultiExpression = multiExpression;
                multiExpression.OctaveShiftEnd = openOctaveShift;
                openOctaveShift = null;
            }
        }

        /// <summary>
        /// Closes a crescendo/diminuendo or octave shift still open at the end of the piece.
        /// </summary>
        public void checkForOpenExpressions(SourceMeasure lastMeasure, Fraction timestamp)
        {
            // Anything still open ends at the given timestamp in the last measure.
            closeOpenContinuousDynamic(lastMeasure, timestamp);
            if (openOctaveShift != null)
            {
                MultiExpression multiExpression = getOrCreateMultiExpression(lastMeasure, timestamp);
                openOctaveShift.ParentEndMultiExpression = multiExpression;
                multiExpression.OctaveShiftEnd = openOctaveShift;
                openOctaveShift = null;
            }
        }

        private void readWords(string text, SourceMeasure currentMeasure, Fraction timestamp)
        {
            // The first test that matches decides, so a text accepted by both a tempo test and a
            // dynamic test becomes a tempo expression.
            if (InstantaniousTempoExpression.isInputStringInstantaniousTempo(text))
            {
                MultiTempoExpression multiTempoExpression = getOrCreateMultiTempoExpression(currentMeasure, timestamp);
                multiTempoExpression.addExpression(new InstantaniousTempoExpression(multiTempoExpression, soundTempo, placement, globalStaffIndex, text));
            }
            else if (ContinuousTempoExpression.isInputStringContinuousTempo(text))
            {
                MultiTempoExpression multiTempoExpression = getOrCreateMultiTempoExpression(currentMeasure, timestamp);
                multiTempoExpression.addExpression(new ContinuousTempoExpression(text, placement, globalStaffIndex, multiTempoExpression));
            }
            else if (InstantaniousDynamicExpression.isInputStringInstantaniousDynamic(text) && Enum.TryParse(text.ToLower(), out DynamicEnum _))
            {
                addInstantaniousDynamic(text, currentMeasure, timestamp);
            }
            else if (ContinuousDynamicExpression.isInputStringContinuousDynamic(text))
            {
                startContinuousDynamic(new ContinuousDynamicExpression(placement, globalStaffIndex, text), currentMeasure, timestamp);
            }
            else if (MoodExpression.isInputStringMood(text))
            {
                // Mood and unknown texts go into the staff's container, not the tempo list.
                getOrCreateMultiExpression(currentMeasure, timestamp).addExpression(new MoodExpression(text, placement, globalStaffIndex), "");
            }
            else
            {
                getOrCreateMultiExpression(currentMeasure, timestamp).addExpression(new UnknownExpression(text, placement, globalStaffIndex), "");
            }
        }

        private void addInstantaniousDynamic(string dynamic, SourceMeasure currentMeasure, Fraction timestamp)
        {
            // Names that fail to parse add nothing and leave any open crescendo untouched.
            if (!Enum.TryParse(dynamic.ToLower(), out DynamicEnum _))
            {
                return;
            }
            // a word crescendo ("cresc.") lasts until the next dynamic
            if (openContinuousDynamicExpression != null && !openContinuousDynamicExpression.isWedge())
            {
                closeOpenContinuousDynamic(currentMeasure, timestamp);
            }
            getOrCreateMultiExpression(currentMeasure, timestamp).addExpression(
                new InstantaniousDynamicExpression(dynamic, soundDynamic, placement, globalStaffIndex), "");
        }

        private void startContinuousDynamic(ContinuousDynamicExpression continuousDynamic, SourceMeasure currentMeasure, Fraction timestamp)
        {
            // The old dynamic ends where the new one starts, so the two join at one timestamp.
            closeOpenContinuousDynamic(currentMeasure, timestamp);
            MultiExpression multiExpression = getOrCreateMultiExpression(currentMeasure, timestamp);
            multiExpression.addExpression(continuousDynamic, "");
            continuousDynamic.StartMultiExpression = multiExpression;
            openContinuousDynamicExpression = continuousDynamic;
        }

        private void closeOpenContinuousDynamic(SourceMeasure currentMeasure, Fraction timestamp)
        {
            if (openContinuousDynamicExpression == null)
            {
                return;
            }
            MultiExpression multiExpression = getOrCreateMultiExpression(currentMeasure, timestamp);
            // The end is recorded on both the container and the expression, so each can find the
            // other.
            multiExpression.EndingContinuousDynamic = openContinuousDynamicExpression;
            openContinuousDynamicExpression.EndMultiExpression = multiExpression;
            openContinuousDynamicExpression = null;
        }

        /// <summary>
        /// Length of the metronome's beat unit, e.g. 3/8 for a dotted quarter.
        /// </summary>
        private Fraction getBeatUnitLength(IXmlElement metronome)
        {
            Fraction length;
            // Unlisted values, including "quarter", fall to the default of 1/4.
            switch (metronome.element("beat-unit").Value)
            {
                case "whole": length = new Fraction(1, 1, 0, true); break;
                case "half": length = new Fraction(1, 2, 0, true); break;
                case "eighth": length = new Fraction(1, 8, 0, true); break;
                case "16th": length = new Fraction(1, 16, 0, true); break;
                default: length = new Fraction(1, 4, 0, true); break;
            }
            if (metronome.element("beat-unit-dot") != null)
            {
                // One dot multiplies by 3/2, e.g. an eighth of 1/8 becomes 3/16; further dots are
                // not counted.
                length = Fraction.multiply(length, new Fraction(3, 2, 0, true));
            }
            return length;
        }

        private MultiExpression getOrCreateMultiExpression(SourceMeasure measure, Fraction timestamp)
        {
            List<MultiExpression> staffExpressions = measure.StaffLinkedExpressions[globalStaffIndex];
            // Reuses an existing container at an equal timestamp, so every expression at one
            // position shares it.
            MultiExpression multiExpression = staffExpressions.Find(m => m.Timestamp == timestamp);
            if (multiExpression == null)
            {
                multiExpression = new MultiExpression(measure, Fraction.createFromFraction(timestamp));
                multiExpression.StaffNumber = globalStaffIndex;
                staffExpressions.Add(multiExpression);
                // The list is sorted again after each insertion, so its order stays consistent
                // with the containers' comparison.
                staffExpressions.Sort();
            }
            return multiExpression;
        }

        private MultiTempoExpression getOrCreateMultiTempoExpression(SourceMeasure measure, Fraction timestamp)
        {
            // Tempo containers belong to the measure, not to a staff, and this list is not sorted
            // after an insertion.
            MultiTempoExpression multiTempoExpression = measure.TempoExpressions.Find(m => m.Timestamp == timestamp);
            if (multiTempoExpression == null)
            {
                multiTempoExpression = new MultiTempoExpression(measure, Fraction.createFromFraction(timestamp));
                measure.TempoExpressions.Add(multiTempoExpression);
            }
            return multiTempoExpression;
        }
    }
}
