/*
 * Links a start note and an end note, and answers layout questions by scanning the NoteSlurs lists
 * of those notes for other slurs that share them.
 */
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions
{
    public class Slur
	{
		public Slur()
		{

        }

		public Note StartNote { get; set; }

		public Note EndNote { get; set; }

		/// <summary>
		/// True only when another slur in the start note's list also begins at that same note; a
		/// null start note gives false.
		/// </summary>
		public bool startNoteHasMoreStartingSlurs()
        {
			if (StartNote == null) return false;
			for (int i = 0, length = StartNote.NoteSlurs.Count; i < length; ++i)
			{
				Slur slur = StartNote.NoteSlurs[i];
				if (slur != this && slur.StartNote == this.StartNote)
                    return true;
			}

			return false;
        }

		/// <summary>
		/// Runs the same test on the end note's list, looking for another slur that ends at that
		/// same note; a null end note gives false.
		/// </summary>
		public bool endNoteHasMoreEndingSlurs()
		{
			if (EndNote == null) return false;
			for (int i = 0, length = EndNote.NoteSlurs.Count; i < length; ++i)
			{
				Slur slur = EndNote.NoteSlurs[i];
				if (slur != this && slur.EndNote == this.EndNote)
					return true;
			}

			return false;
		}
		/// <summary>
		/// Both notes must be set; the result is true when the two notes belong to different
		/// staffs.
		/// </summary>
		public bool isCrossed()
		{
			if (StartNote.ParentStaffEntry.ParentStaff != EndNote.ParentStaffEntry.ParentStaff)
				return true;
			return false;
		}
		/// <summary>
		/// True if any other slur with both notes set, found on either of this slur's notes, spans
		/// less time than this one. For example, if this slur covers 0 to 1 and another slur from
		/// the start note covers 0 to 1/2, the result is true; equal lengths do not count.
		/// </summary>
		public bool isSlurLonger()
		{
			if (EndNote == null || StartNote == null) return false;
			Fraction thisLength = Fraction.minus(EndNote.getAbsoluteTimestamp(), StartNote.getAbsoluteTimestamp());
			for (int i = 0, length = StartNote.NoteSlurs.Count; i < length; ++i)
			{
				Slur slur = StartNote.NoteSlurs[i];
				if (slur != this && slur.EndNote != null && slur.StartNote != null && Fraction.minus(slur.EndNote.getAbsoluteTimestamp(), slur.StartNote.getAbsoluteTimestamp()) < thisLength)
					return true;
			}
			for (int i = 0, length = EndNote.NoteSlurs.Count; i < length; ++i)
			{
				Slur slur = EndNote.NoteSlurs[i];
				if (slur != this && slur.EndNote != null && slur.StartNote != null && Fraction.minus(slur.EndNote.getAbsoluteTimestamp(), slur.StartNote.getAbsoluteTimestamp()) < thisLength)
					return true;
			}
			return false;
		}
	}

}
