using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions.ContinuousExpressions;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace MusicalScore.ScoreIO.MusicXmlCorrection
{

    /// <summary>
    /// Runs after a sheet is read and edits the slur links of its notes in place.
    /// </summary>
    public class RedundantSlurRemover : IAfterSheetReadingModule
    {
        public void calculate(MusicSheet musicSheet)
        {
            // create list with unwanted slurs
            foreach (SourceMeasure measure in musicSheet.SourceMeasures)
            {
                foreach (Note sourceNote in measure.getNotes())
                {
                    // Slurs to drop are collected first. Removing them from NoteSlurs while
                    // enumerating it would throw InvalidOperationException.
                    List<Slur> removeLst = new List<Slur>();
                    foreach (Slur slur in sourceNote.NoteSlurs)
                    {
                        // Each slur is handled only from its start note.
                        if (slur.StartNote == sourceNote)
                        {
                            try
                            {
                                /*
                                * Many programs save the same slur also over the tied notes.
                                * Such a slur would cause a wrong tone sequence,
                                * so slurs that only span a tie are removed.
                                */
                                if (slur.StartNote.NoteTie != null
                                        && slur.StartNote.NoteTie.StartNote == slur.StartNote // is attached to a tie and with this the start note of the tie               
                                        && slur.EndNote.NoteTie != null)
                                {
                                    // he always adds redundantly a slur to all notes of the tie  
                                    foreach (Note tieNote in slur.StartNote.NoteTie.Notes)
                                    {
                                        // The slur is dropped when its end note is one of the
                                        // notes of the start note's tie.
                                        if (tieNote == slur.EndNote)
                                        {
                                            removeLst.Add(slur);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one slur is logged as a warning, and the scan moves
                                // on to the next slur.
                                MethodBase mb = MethodInfo.GetCurrentMethod();
                                Logger.DefaultLogger.logError(LogLevel.WARN, mb.DeclaringType.Name + ": " + mb.Name, e);
                            }
                        }
                    }

                    foreach (Slur slur in removeLst)
                    {
                        // Detach from both end notes and clear the references, so that neither
                        // note keeps the slur.
                        slur.StartNote.NoteSlurs.Remove(slur);
                        slur.EndNote.NoteSlurs.Remove(slur);
                        slur.StartNote = null;
                        slur.EndNote = null;
                    }
                }
            }
        }
    }
}
