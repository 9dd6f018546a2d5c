using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData.Instructions;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SolnoLor.MusicalScore.Graphical.HelperObjects
{
    /// <summary>
    /// Tracks, per note and octave, the alteration in force in the current measure and adds an
    /// accidental sign to a note only where it differs from the key signature or from earlier notes
    /// in the measure.
    /// </summary>
    public class AccidentalCalculator
    {
        private readonly IGraphicalSymbolFactory symbolFactory;
        private KeyInstruction activeKeyInstruction;
        private readonly Dictionary<int, AccidentalEnum> keySignatureNoteAlterationsDict = new Dictionary<int, AccidentalEnum>();
        private readonly List<int> currentAlterationsComparedToKeyInstructionList = new List<int>();
        private readonly Dictionary<int, AccidentalEnum> currentInMeasureNoteAlterationsDict = new Dictionary<int, AccidentalEnum>();


        public AccidentalCalculator(IGraphicalSymbolFactory symbolFactory)
        {
            this.symbolFactory = symbolFactory;
        }

        public KeyInstruction ActiveKeyInstruction
        {
            get { return activeKeyInstruction; }
            set
            {
                activeKeyInstruction = value;
                reactOnKeyInstructionChange();
            }
        }

        /// <summary>
        /// Resets the measure's alterations to the key signature, copying it so later changes leave
        /// the key signature untouched.
        /// </summary>
        public void doCalculationsAtEndOfMeasure() {
            currentInMeasureNoteAlterationsDict.Clear();
            KeyValuePair<int, AccidentalEnum>[] copyList = keySignatureNoteAlterationsDict.ToArray();
            for (int i = 0, size = copyList.Length; i < size; i++)
            {
                KeyValuePair<int, AccidentalEnum> entry = copyList[i];

                currentInMeasureNoteAlterationsDict.Add(entry.Key, entry.Value);
            }
        }

        public void checkAccidental(GraphicalNote graphicalNote, Pitch pitch, bool grace) {
            if (pitch == null) {
                return;
            }

            // The key is the fundamental note plus twelve per octave, so the same letter in
            // different octaves is tracked separately.
            var hashKey = (int) pitch.FundamentalNote + (pitch.Octave * 12);

            bool wasComparedToKsig = currentAlterationsComparedToKeyInstructionList.Contains(hashKey);

            if (currentInMeasureNoteAlterationsDict.ContainsKey(hashKey))
            {
                if (wasComparedToKsig) {
                    currentAlterationsComparedToKeyInstructionList.Remove(hashKey);
                }
                if (!currentInMeasureNoteAlterationsDict[hashKey].Equals(pitch.Accidental)) {
                    if (keySignatureNoteAlterationsDict.ContainsKey(hashKey) && !keySignatureNoteAlterationsDict[hashKey].Equals(pitch.Accidental)) {
                        //this means, an alteration was changed during the measure
                        //the note needs to be compared to the "standard"
                        //keyalteration and shown if necessary

                        currentAlterationsComparedToKeyInstructionList.Add(hashKey);
                        currentInMeasureNoteAlterationsDict[hashKey] = pitch.Accidental;
                    }
                    else {
                        //same as ksigAlteration or no ksigAlteration and there
                        //is no natural -> no accidental necessary
                        currentInMeasureNoteAlterationsDict.Remove(hashKey);
                    }
                    symbolFactory.addGraphicalAccidental(graphicalNote, pitch, grace);
                }
            }
            //there is no alteration of this note in the measure
            //yet
            else {
                //there is an accidental
                if (pitch.Accidental != AccidentalEnum.None || graphicalNote.SourceNote.ShowNaturalAccidental) {

                    if (!wasComparedToKsig) {
                        currentAlterationsComparedToKeyInstructionList.Add(hashKey);
                    }
                    currentInMeasureNoteAlterationsDict.Add(hashKey, pitch.Accidental);
                    symbolFactory.addGraphicalAccidental(graphicalNote, pitch, grace);
                    //there is no accidental
                }
                else {
                    // this is a natural at the beginning of the measure,
                    // so it has to be removed from mapping and painted if
                    // the note has been altered in the KeyInstruction
                    if (wasComparedToKsig) {
                        currentAlterationsComparedToKeyInstructionList.Remove(hashKey);
                        symbolFactory.addGraphicalAccidental(graphicalNote, pitch, grace);
                    }
                }
            }
        }
    
        /// <summary>
        /// Rebuilds the key signature table for every octave from -9 up to 8 and resets the measure
        /// to it. A positive Key gives sharps, zero or below gives flats.
        /// </summary>
        private void reactOnKeyInstructionChange() {
            var instrAccidentalList = KeyInstruction.getNoteEnumList(activeKeyInstruction);
            var instrAccidentalCalcType = activeKeyInstruction.Key > 0 ? AccidentalEnum.Sharp : AccidentalEnum.Flat;

            keySignatureNoteAlterationsDict.Clear();
            currentAlterationsComparedToKeyInstructionList.Clear();

            //AccidentalCalculator needs to know all notes that are in the Instruction's scope independent of octave (e.g. G3 and G7)
            for (int i = -9; i < 9; i++) {
                for (int j = 0; j < instrAccidentalList.Count; j++) {
                    // entries are always sharp except when flat -> keyInstruction < 0
                    keySignatureNoteAlterationsDict.Add((int) (instrAccidentalList[j]) + (i * 12), instrAccidentalCalcType);
                }
            }

            // Must come after the key table is filled, so the measure starts from the new key.
            doCalculationsAtEndOfMeasure();
        }
    }
}
