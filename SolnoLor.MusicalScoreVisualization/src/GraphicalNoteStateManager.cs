/*
 * Marks notes for redrawing in response to two kinds of event, each passed as an untyped object:
 * playback events carrying a list of notes, and finished calculation iterations carrying a list of
 * tones with scores. Each handler looks up a note's graphical staff entry through the shared Sheet
 * and finds the music system that holds it. It then adds graphical notes to that system's
 * ObjectsToRedraw collection, under a lock on that collection. The tone handler also sets each
 * note's state from the tone's overall score before queuing it. Both handlers do nothing until
 * Sheet is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Timers;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.Graphical.SheetData;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.RenderingCommon.Graphical;
using MusicalScore.Enums;
using SolnoLor.MusicalScore.Interfaces;

namespace SolnoLor.MusicalScoreVisualization
{
	public class GraphicalNoteStateManager
	{
		public GraphicalMusicSheet Sheet { get; set; }

		/// <summary>
		/// Anything that is not a non-empty List&lt;Note&gt; is ignored, as are calls made before
		/// Sheet is set.
		/// </summary>
		public void playbackEventOccurred(object o)
		{
			List<Note> notes = o as List<Note>;
			if (Sheet == null || notes == null || notes.Count == 0)
			{
				return;
			}

			redrawNotes(notes);
		}

	    /// <summary>
	    /// Each tone that has a parent note gets a state, and its graphical note is queued for
	    /// redraw. A failure on one tone is logged as a warning and the loop continues with the
	    /// next tone.
	    /// </summary>
	    public void ipmCalculationIterationFinished(object o)
	    {
            List<IIpmTone> tones = o as List<IIpmTone>;
	        if (Sheet == null || tones == null || tones.Count == 0)
	        {
	            return;
	        }

            List<GraphicalNote> notesToUpdate = new List<GraphicalNote>();
            // Kept across iterations so that consecutive tones in the same staff entry reuse the
            // last lookup; musicSystem is cached alongside it.
            GraphicalStaffEntry parentStaffEntry = null;

            MusicSystem musicSystem = null;

	        foreach (IIpmTone tone in tones)
	        {
                try
                {
                    Note currentNote = tone.ParentNote;
                    if (currentNote == null)
                    {
                        continue;
                    }

                    // optimize if parentstaffentry of the tone is the same as the one from the last iteration in which no update was done
                    if (parentStaffEntry == null || parentStaffEntry.SourceStaffEntry != currentNote.ParentStaffEntry)
                    {
                        parentStaffEntry = Sheet.getGraphicalFromSourceStaffEntry(currentNote.ParentStaffEntry);
                        musicSystem = parentStaffEntry.ParentMeasure.parentMusicSystem;
                    }


                    if (musicSystem == null)
                    {
                        continue; // occurs if note is invisible
                    }
                    
                    // Only the start note of a tie is handled here; the later tied notes are
                    // skipped and are updated together with the start note below.
                    if (currentNote.NoteTie != null && currentNote != currentNote.NoteTie.StartNote)
                    {
                        continue;
                    }

                    float ipmScore = tone.getOverallIpmScore();

                    // The score is mapped to a state: 0.1 or less stays halfImpaired, above 0.1
                    // becomes impaired, and above 0.7 becomes veryImpaired. For example, 0.5 ends
                    // as impaired.
                    currentNote.State = NoteState.halfImpaired;

	                if (ipmScore > 0.1f)
	                {
                        currentNote.State = NoteState.impaired;
	                }

                    if (ipmScore > 0.7f)
                    {
                        currentNote.State = NoteState.veryImpaired;
                    }

                    if (currentNote.NoteTie != null && currentNote == currentNote.NoteTie.StartNote)
	                {
                        // set state for all notes, because of graphical tied fluctuations
                        foreach (Note note in currentNote.NoteTie.Notes)
                        {
                            note.State = currentNote.State;

                            // Tied notes can sit in different staff entries, and so in other
                            // systems, so the cached lookup is refreshed for each note.
                            if (parentStaffEntry == null || parentStaffEntry.SourceStaffEntry != note.ParentStaffEntry)
                            {
                                parentStaffEntry = Sheet.getGraphicalFromSourceStaffEntry(note.ParentStaffEntry);
                                musicSystem = parentStaffEntry.ParentMeasure.parentMusicSystem;
                            }

                            // The state was already set above, so an invisible tied note still
                            // takes the new state; it only skips the redraw.
                            if (musicSystem == null)
                            {
                                continue; // occurs if note is invisible
                            }
                            GraphicalNote graphicalNote = parentStaffEntry.findGraphicalNoteFromNote(note);
                            // Both handlers lock this same collection before adding to it.
                            lock (musicSystem.ObjectsToRedraw)
                            {
                                musicSystem.ObjectsToRedraw.Add(graphicalNote);
                            }
                        }
	                }
                    else
                    {
                        // A note without a tie is queued on its own.
                        GraphicalNote graphicalNote = parentStaffEntry.findGraphicalNoteFromNote(currentNote);
                        lock (musicSystem.ObjectsToRedraw)
                        {
                            musicSystem.ObjectsToRedraw.Add(graphicalNote);
                        }
                    }
                }
                catch (Exception e)
                {
                    MethodBase methodBase = MethodInfo.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.Warning, string.Format("{0}: {1}", methodBase.DeclaringType.Name,
                        methodBase.Name), e);
                }
	        }
	    }

		/// <summary>
		/// Only the first note's staff entry is looked up, and every note in the list is resolved
		/// against it, so all notes are expected to share that entry. The whole list is added to
		/// ObjectsToRedraw as one item, unlike the per-note adds in the tone handler.
		/// </summary>
		private void redrawNotes(List<Note> notes)
		{
			GraphicalStaffEntry currentStaffEntry = Sheet.getGraphicalFromSourceStaffEntry(notes[0].ParentStaffEntry);
			MusicSystem musicSystem = currentStaffEntry.ParentMeasure.parentMusicSystem;
			List<GraphicalNote> notesToUpdate = new List<GraphicalNote>();

			foreach (Note note in notes)
			{
				notesToUpdate.Add(currentStaffEntry.findGraphicalNoteFromNote(note));
			}
            
            if (musicSystem != null) // occurs if note is invisible
            {
                lock (musicSystem.ObjectsToRedraw)
                {
                    musicSystem.ObjectsToRedraw.Add(notesToUpdate);
                }
            }
		}
    }
}
