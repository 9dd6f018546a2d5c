/*
 * Describes one repeat or jump marking placed at a measure, with whether it sits at the measure's
 * start or end, the repetition it belongs to and any ending numbers. CompareTo sets the order of
 * markings that share a measure, while the separate comparer orders markings of different
 * repetitions by their span.
 */
using SolnoLor.MusicalScore.MusicSource;
using System.Collections.Generic;

namespace SolnoLor.MusicalScore.VoiceData.Instructions {

	/// <summary>
	/// Only pairs that both have a parent repetition and the same alignment are ordered: among end
	/// markings the one whose repetition starts later sorts first, among begin markings the one
	/// whose repetition ends later sorts first; all other pairs compare equal.
	/// </summary>
	public class RepetitionInstructionComparer : IComparer<RepetitionInstruction> {
		public int Compare(RepetitionInstruction x, RepetitionInstruction y) {
			if (x.ParentRepetition != null && y.ParentRepetition != null) {
				if (x.Alignment == AlignmentType.End && y.Alignment == AlignmentType.End) {
					if (x.ParentRepetition.StartIndex < y.ParentRepetition.StartIndex) {
						return 1;
					}

					if (x.ParentRepetition.StartIndex > y.ParentRepetition.StartIndex) {
						return -1;
					}
				}

				if (x.Alignment == AlignmentType.Begin && y.Alignment == AlignmentType.Begin) {
					if (x.ParentRepetition.EndIndex < y.ParentRepetition.EndIndex) {
						return 1;
					}

					if (x.ParentRepetition.EndIndex > y.ParentRepetition.EndIndex) {
						return -1;
					}
				}
			}

			return 0;
		}
	}

	public class RepetitionInstruction : System.IComparable {

		public RepetitionInstruction(int measureIndex, RepetitionInstructionEnum type, AlignmentType alignment = AlignmentType.End, Repetition parentRepetition = null, List<int> endingIndices = null) {
			MeasureIndex = measureIndex;
			Type = type;
			Alignment = alignment;
			ParentRepetition = parentRepetition;
			// Start lines, segno and coda are always treated as begin-aligned, overriding the
			// alignment argument.
			if (type == RepetitionInstructionEnum.StartLine || type == RepetitionInstructionEnum.Segno || type == RepetitionInstructionEnum.Coda) {
				Alignment = AlignmentType.Begin;
			}

			// Ending numbers go into a list owned by this instance, filled from the argument, so
			// the property is never null.
			EndingIndices = new List<int>();
			if (endingIndices != null) {
				for (int i = 0, len = endingIndices.Count; i < len; i++) {
					int endingStartIndex = endingIndices[i];
					EndingIndices.Add(endingStartIndex);
				}
			}
		}

		public int MeasureIndex { get; set; }

		public List<int> EndingIndices { get; }

		public RepetitionInstructionEnum Type { get; set; }

		public AlignmentType Alignment { get; set; }

		public Repetition ParentRepetition { get; set; }

		public int CompareTo(object obj) {
			RepetitionInstruction other = (RepetitionInstruction)obj;

			// Measure Index is different
			if (MeasureIndex > other.MeasureIndex) {
				return 1;
			}

			if (MeasureIndex < other.MeasureIndex) {
				return -1;
			}

			// Measure Index is same
			if (Alignment == AlignmentType.Begin) {
				// At the same measure, begin markings precede end markings; among begin markings
				// segno and coda come first, with a coda ahead of a segno, then start lines, then
				// endings, so a start line against an ending at the same measure returns -1.
				if (other.Alignment == AlignmentType.End) {
					return -1;
				}

				switch (Type) {
					case RepetitionInstructionEnum.Ending:
						return 1;

					case RepetitionInstructionEnum.StartLine:
						if (other.Type == RepetitionInstructionEnum.Ending) {
							return -1;
						}

						return 1;

					case RepetitionInstructionEnum.Segno:
					case RepetitionInstructionEnum.Coda:
						if (other.Type == RepetitionInstructionEnum.Coda) {
							return 1;
						}

						return -1;
				}
			} else {
				// Among end markings, endings come first, then fine and to-coda, then forward
				// jumps, and backward jumps such as da capo or dal segno last; types not listed
				// fall through to 0.
				if (other.Alignment == AlignmentType.Begin) {
					return 1;
				}

				switch (Type) {
					case RepetitionInstructionEnum.Ending:
						return -1;

					case RepetitionInstructionEnum.Fine:
					case RepetitionInstructionEnum.ToCoda:
						if (other.Type == RepetitionInstructionEnum.Ending) {
							return 1;
						}

						return -1;

					case RepetitionInstructionEnum.ForwardJump:
						switch (other.Type) {
							case RepetitionInstructionEnum.Ending:
							case RepetitionInstructionEnum.Fine:
							case RepetitionInstructionEnum.ToCoda:
								return 1;
						}

						return -1;

					case RepetitionInstructionEnum.BackJumpLine:
					case RepetitionInstructionEnum.DaCapo:
					case RepetitionInstructionEnum.DalSegno:
					case RepetitionInstructionEnum.DalSegnoAlFine:
					case RepetitionInstructionEnum.DaCapoAlFine:
					case RepetitionInstructionEnum.DalSegnoAlCoda:
					case RepetitionInstructionEnum.DaCapoAlCoda:
						return 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Compares measure, type, alignment and ending numbers position by position; the parent
		/// repetition is not part of the comparison.
		/// </summary>
		public bool isIdenticalTo(RepetitionInstruction other) {
			if (MeasureIndex != other.MeasureIndex || Type != other.Type || Alignment != other.Alignment || EndingIndices.Count != other.EndingIndices.Count) {
				return false;
			}

			if (ReferenceEquals(EndingIndices, other.EndingIndices)) {
				return true;
			}

			if (ReferenceEquals(EndingIndices, null) || ReferenceEquals(other.EndingIndices, null) || EndingIndices.Count != other.EndingIndices.Count) {
				return false;
			}

			for (int i = 0; i < EndingIndices.Count; i++) {
				if (EndingIndices[i] != other.EndingIndices[i]) {
					return false;
				}
			}

			return true;
		}
	}
}
