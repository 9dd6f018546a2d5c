/*
 * Maps timestamps of the unrolled playback, where repeated sections play again, back to timestamps
 * in the written sheet, and hands out iterators over the sheet. init copies the sheet's
 * repetitions and sets the selection start to zero. It then walks one iterator from start to end
 * and records a TimestampTransform each time the iterator jumps or enters another repetition.
 * getCurrentRepetitionTimestampTransform and absoluteEnrolledToSheetTimestamp search this list,
 * which is ordered by unrolled time, so init must run before them. Each iterator handed out gets
 * the listeners registered so far, and the selection setters write straight to the sheet.
 */
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using SolnoLor.MusicalScore.MusicSource;

namespace SolnoLor.MusicalScore.MusicParts
{
    public class MusicPartManager : ISelectionListener
    {
        /// <summary>
        /// One segment of the mapping: from unrolled time From onward, sheet time equals the
        /// unrolled time shifted by To minus From, until the next segment begins.
        /// </summary>
        public class TimestampTransform
        {
            public Fraction From;                 // timestamp with all repetitions (enrolled timestamp)
            public Fraction To;                   // timestamp without repetitions (source timestamp)
            public Fraction NextBackJump;         // blank if no backward repetition bar line occured
            public Fraction NextForwardJump;      // blank if no forward repetition bar line occured
            /// <summary>
            /// Null unless a backward jump was seen for this segment; calcMapping also treats a
            /// non-null value as the point where its backward fill stops.
            /// </summary>
            public Repetition CurRepetition;
            public int CurRepetitionIteration;

            public TimestampTransform(Fraction sourceTimestamp, Fraction enrolledTimestamp,
                                       Repetition repetition, int curRepetitionIteration)
            {
                // The first argument goes to From and the second to To; calcMapping passes the
                // unrolled timestamp first and the source timestamp second, which matches the
                // field comments.
                From = sourceTimestamp;
                To = enrolledTimestamp;
                CurRepetition = repetition;
                CurRepetitionIteration = curRepetitionIteration;
                // Jump data starts empty and is filled in by calcMapping only when a back jump
                // ends this segment.
                NextBackJump = null;
                NextForwardJump = null;
            }
        }
        private List<PartListEntry> parts;
        private List<TimestampTransform> timestamps;
        private readonly MusicSheet musicSheet;
        private Fraction sheetStart, sheetEnd;
        protected List<IMusicPartManagerIteratorListener> listeners = new List<IMusicPartManagerIteratorListener>();


        //-------------------------------------------------------------------------
        //
        // MusicPartManager
        //
        //-------------------------------------------------------------------------
        public MusicPartManager()
        { }

        /// <summary>
        /// Only this constructor sets the readonly musicSheet, which init, getIterator and the
        /// selection setters all read.
        /// </summary>
        internal MusicPartManager(MusicSheet musicSheet)
        {
            this.musicSheet = musicSheet;
        }




        public virtual void reInit()
        {
            init();
        }

        //-------------------------------------------------------------------------
        // init
        //
        //-------------------------------------------------------------------------
        public virtual void init()
        {
            // A new list is built, so adding or removing entries in the sheet's own repetition
            // list does not change parts.
            parts = new List<PartListEntry>(musicSheet.Repetitions.ToArray());
            // SelectionStart must be zero before calcMapping, because getIterator() starts at
            // SelectionStart; this also discards any earlier selection start.
            sheetStart = musicSheet.SelectionStart = new Fraction(0);
            // sheetEnd stays null, so setSelectionRange with a null end leaves the selection
            // without an end.
            sheetEnd = null;
            calcMapping();
        }

        //-------------------------------------------------------------------------
        // registerIteratorListener
        //
        //-------------------------------------------------------------------------
        public virtual void registerIteratorListener(IMusicPartManagerIteratorListener listener)
        {
            listeners.Add(listener);
        }

        //-------------------------------------------------------------------------
        // calcMapping
        //
        //-------------------------------------------------------------------------
        private void calcMapping()
        {
            timestamps = new List<TimestampTransform>();
            MusicPartManagerIterator iterator = getIterator();
            Repetition repetition = iterator.CurrentRepetition;
            // The first segment begins wherever the iterator begins, which is the sheet start
            // after init, and belongs to no repetition.
            TimestampTransform trans = new TimestampTransform(Fraction.createFromFraction(iterator.CurrentUnrolledTimestamp),
                      Fraction.createFromFraction(iterator.CurrentSourceTimestamp), null, 0);
            timestamps.Add(trans);

            while (!iterator.EndReached)
            {
                // A new segment starts on any jump and also when the iterator moves into another
                // repetition without jumping.
                if (iterator.JumpOccurred || (repetition != iterator.CurrentRepetition))
                {
                    repetition = iterator.CurrentRepetition;

                    // If the repetition has been skipped backwards, mark all those skipped timestamps
                    // with the correct repetition data:
                    if (iterator.BackJumpOccurred)
                    {
                        Repetition backJumpRep = iterator.JumpResponsibleRepetition;
                        // trans is still the segment that just ended, and it records the unrolled
                        // time where the jump landed.
                        trans.NextBackJump = iterator.CurrentUnrolledTimestamp;
                        trans.CurRepetition = backJumpRep;
                        trans.CurRepetitionIteration = iterator.CurrentJumpResponsibleRepetitionIterationBeforeJump;
                        // Starts at Count - 2 because the last entry is trans itself. It walks
                        // back over earlier segments and stops at the first one that starts in the
                        // sheet before the repetition does or already carries a repetition, so
                        // earlier repetitions keep their own data.
                        for (int i = timestamps.Count - 2; i >= 0; i--)
                        {
                            if (backJumpRep.AbsoluteTimestamp > timestamps[i].To || timestamps[i].CurRepetition != null)
                            {
                                break;
                            }

                            timestamps[i].NextBackJump = trans.NextBackJump;
                            timestamps[i].CurRepetition = backJumpRep;
                            timestamps[i].CurRepetitionIteration = trans.CurRepetitionIteration;
                        }
                    }
                    trans = new TimestampTransform(Fraction.createFromFraction(iterator.CurrentUnrolledTimestamp),
                              Fraction.createFromFraction(iterator.CurrentSourceTimestamp), null, 0);
                    timestamps.Add(trans);
                }
                iterator.moveToNext(true);
            }
        }

        //-------------------------------------------------------------------------
        // getCurrentRepetitionTimestampTransform
        //
        //-------------------------------------------------------------------------
        public virtual TimestampTransform getCurrentRepetitionTimestampTransform(Fraction curEnrolledTimestamp)
        {
            TimestampTransform transform = null;
            // Searches from the latest segment downward and returns the first whose From is at or
            // before the timestamp. This depends on the list rising in From, as calcMapping builds
            // it. For example, segments From 0 and From 2 with timestamp 2.5 give the From 2
            // segment.
            for (int i = timestamps.Count - 1; i >= 0; i--)
            {
                transform = timestamps[i];
                if (curEnrolledTimestamp >= transform.From)
                {
                    return transform;
                }
            }
            // A timestamp before every From falls back to the first segment.
            return timestamps[0];
        }

        //-------------------------------------------------------------------------
        // absoluteEnrolledToSheetTimestamp
        //
        //-------------------------------------------------------------------------
        public virtual Fraction absoluteEnrolledToSheetTimestamp(Fraction timestamp)
        {
            // An empty mapping passes the timestamp through unchanged.
            if (timestamps.Count == 0)
            {
                return timestamp;
            }

            TimestampTransform repTrans = getCurrentRepetitionTimestampTransform(timestamp);
            // A section from 0 to 2 played twice gives segments (From 0, To 0) and (From 2, To 0),
            // so unrolled 2.5 becomes 2.5 + (0 − 2) = 0.5 in the sheet.
            return Fraction.plus(timestamp, Fraction.minus(repTrans.To, repTrans.From));
        }
        //-------------------------------------------------------------------------
        // Parts
        //
        //-------------------------------------------------------------------------
        public virtual List<PartListEntry> Parts
        {
            get
            {
                return parts;
            }
        }

        //-------------------------------------------------------------------------
        // MusicSheet
        //
        //-------------------------------------------------------------------------
        public virtual MusicSheet MusicSheet
        {
            get
            {
                return musicSheet;
            }
        }

        //-------------------------------------------------------------------------
        // getIterator
        //
        //-------------------------------------------------------------------------
        public virtual MusicPartManagerIterator getIterator()
        {
            // Starts at the sheet's current SelectionStart and reacts to the selection end;
            // calcMapping builds its mapping with this overload.
            var retVal = new MusicPartManagerIterator(this, musicSheet.SelectionStart, true);
            // Only listeners registered before this call are attached to the new iterator.
            foreach (IMusicPartManagerIteratorListener listener in listeners)
            {
                retVal.registerListener(listener);
            }
            return retVal;
        }


        //-------------------------------------------------------------------------
        // getIterator
        //
        //-------------------------------------------------------------------------
        public virtual MusicPartManagerIterator getIterator(Fraction start, bool reactOnSelectionEnd = true)
        {
            var retVal = new MusicPartManagerIterator(this, start, reactOnSelectionEnd);
            foreach (IMusicPartManagerIteratorListener listener in listeners)
            {
                retVal.registerListener(listener);
            }
            return retVal;
        }


        //-------------------------------------------------------------------------
        // setSelectionStart
        //
        //-------------------------------------------------------------------------
        public virtual void setSelectionStart(Fraction beginning)
        {
            musicSheet.SelectionStart = beginning;
            // Setting a new start drops any previous end, so the selection runs on from beginning
            // without an end.
            musicSheet.SelectionEnd = null;
        }

        //-------------------------------------------------------------------------
        // setSelectionRange
        //
        //-------------------------------------------------------------------------
        public virtual void setSelectionRange(Fraction start, Fraction end)
        {
            // Null bounds fall back to the limits recorded by init: start zero and, because
            // sheetEnd stays null, no end.
            musicSheet.SelectionStart = (start == null) ? sheetStart : start;
            musicSheet.SelectionEnd = (end == null) ? sheetEnd : end;
        }
    }
}
