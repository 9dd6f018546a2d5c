/*
 * Keeps one live practice session and its list of practices, and opens and closes entries for the
 * current practice as the playback client changes state. The constructor subscribes to the
 * client's state changes and registers itself as the static Instance. startSession creates the
 * session, its first practice and a one-second timer that raises TimeChanged. While playback runs,
 * startEntries keeps at most one playback, pitch-monitor and record entry open. Stopping playback
 * flushes the pitch-monitor result through the reporter, and finishing or resetting drops the open
 * references.
 */
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Enums;
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using System.Linq;
using Xamarin.Essentials;
using System.Timers;
using SolnoLor.Common.Logging;

namespace SolnoLor.Common.PracticeSessions
{
    public class SessionManager
    {
        private ISolnoLorPlaybackClient client = null;
        private IIpmReporter ipmReporter = null;
        /// <summary>
        /// Open entries; null means none is open, and startEntries creates a new one only while its
        /// field is null.
        /// </summary>
        private RecordEntry currentRecordEntry = null;
        private PlaybackEntry currentPlaybackEntry = null;
        private PsIpmResult currentIpmResult = null;
        /// <summary>
        /// Id of the practice that was current when CurrentIpmResult was last assigned;
        /// updateOpenEntries re-adds a flushed result only to that practice.
        /// </summary>
        private String currentIpmResultPracticeId = null;

        private Timer timer = null;
        private const int TimeChangedUpdateInterval = 1000;

        public delegate void TimeUpdateDelegate(PsPracticeSession session, PsPractice practice);
        public TimeUpdateDelegate TimeChanged;

        public delegate void NewIpmResultDelegate(PsIpmResult psIpmResult);
        public NewIpmResultDelegate NewIpmResult;

        private static SessionManager instance = null;


        public PsPracticeSession CurrentSession { get; private set; } = null;

        /// <summary>
        /// The current practice is always the last one in CurrentPractices, or null when the list
        /// is empty.
        /// </summary>
        public PsPractice CurrentPractice { get => CurrentPractices?.LastOrDefault(); private set { CurrentPractice = value; } }
        public List<PsPractice> CurrentPractices { get; private set; } = null;

        public bool TimerPaused { get; private set; } = false;

        public FinishedDelegate JournalEntriesRefreshed { get; set; } = null;
        public SessionManager(ISolnoLorPlaybackClient client, IIpmReporter qfReporter)
        {
            this.client = client;
            ipmReporter = qfReporter;

            client.StateChanged += runningStateChanged;
            CurrentPractices = new List<PsPractice>();

            instance = this;
        }

        public static SessionManager Instance { get => instance ?? null; }

        /// <summary>
        /// Uses end minus start when end is later, otherwise the time since start, so an unfinished
        /// session shows its running length. With doubleDigitSeconds the seconds placeholder
        /// becomes {n:00}: 1 h 2 min 5 s gives "1h 2m 05s" instead of "1h 2m 5s". Under one hour
        /// the hours part is left out, as in "4m 30s".
        /// </summary>
        public static string durationString(DateTime start, DateTime end, bool doubleDigitSeconds = false)
        {
            var now = DateTime.UtcNow;
            TimeSpan diff = end > start ? end - start : now - start;
            var doubleDigitsFiller = doubleDigitSeconds ? ":00" : "";

            if (diff.Hours > 0)
            {
                return String.Format("{0}h {1}m {2" + doubleDigitsFiller + "}s", diff.Hours, diff.Minutes, diff.Seconds);
            }
            else
            {
                return String.Format("{0}m {1" + doubleDigitsFiller + "}s", diff.Minutes, diff.Seconds);
            }
        }

        public PsIpmResult CurrentIpmResult
        {
            get
            {
                return currentIpmResult;
            }
            set
            {
                currentIpmResult = value;
                // Records which practice the result belongs to, so CurrentPractice must be
                // non-null when assigning.
                currentIpmResultPracticeId = CurrentPractice.Id;
            }
        }

        public PsPracticeSession startSession(LibrarySheet piece)
        {
            if (CurrentSession != null)
            {
                finishSession();
            }
            CurrentSession = new PsPracticeSession();
            CurrentPractices = new List<PsPractice>();

            startPractice(piece);

            // A fresh timer ticks every second; removing the handler before adding it keeps it
            // subscribed only once.
            timer?.Dispose();
            timer = new Timer(TimeChangedUpdateInterval);
            timer.Elapsed -= handleTimeUpdateDelegate;
            timer.Elapsed += handleTimeUpdateDelegate;
            timer.Start();

            return CurrentSession;
        }

        private void handleTimeUpdateDelegate(object source, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so TimeChanged
            // subscribers run off the UI thread; pausing only suppresses the event and does not
            // stop the timer.
            if (!TimerPaused) TimeChanged?.Invoke(CurrentSession, CurrentPractice);
        }

        // Returns null if session is faulty (null MusicPiece) and was not finished
        public PsPracticeSession finishSession()
        {
            if (CurrentSession != null)
            {
                CurrentSession.End = DateTime.UtcNow;

                updateOpenEntries();
                closeOpenEntries();
            }

            List<Practice> cleanedPractices = new List<Practice>();
            bool foundFaultyPractice = false;
            CurrentPractices.ForEach((PsPractice practice) =>
            {
                // A practice without a MusicPiece takes the one from its Piece. If that is also
                // missing, null is returned below before the timer is disposed, so the session
                // stays open and the caller can retry.
                if (practice.MusicPiece == null)
                {
                    practice.MusicPiece = practice.Piece?.MusicPiece;
                    if(practice.MusicPiece == null)
                    {
                        Logger.DefaultLogger.logError(LogLevel.DEBUG, "SessionManager.FinishSession", "Practice " + practice.CustomTitle + " didn't have a MusicPiece from Server");
                        Logger.DefaultLogger.logError(LogLevel.DEBUG, "SessionManager.FinishSession", new Exception("TODO try to fetch again"));
                        foundFaultyPractice = true;
                    }
                }
                cleanedPractices.Add(PsPractice.toServerPractice(practice));
            });

            if (foundFaultyPractice || CurrentSession == null) return null;

            CurrentSession.Practices = cleanedPractices;

            timer.Dispose();

            // The last practice's final interruption is dropped when it began less than 10 seconds
            // ago and is otherwise closed now. One begun 4 s before finishing disappears, while
            // one begun 30 s before gets its End set to now.
            var lastPractice = Instance.CurrentPractice;
            if (DateTime.UtcNow - lastPractice.Interruptions.Last().Start < TimeSpan.FromSeconds(10))
            {
                lastPractice.Interruptions.RemoveAt(lastPractice.Interruptions.Count - 1);
            }
            else
            {
                lastPractice.Interruptions.Last().End = DateTime.UtcNow;
            }

            // CurrentSession stays set after finishing; discardSession clears it.
            return CurrentSession;
        }

        public void discardSession()
        {
            CurrentSession = null;
            CurrentPractices = new List<PsPractice>();
        }

        public void setTimerPaused(bool paused)
        {
            TimerPaused = paused;
        }

        public void startPractice(LibrarySheet piece)
        {
            // The previous practice is finished before the next begins. With no session,
            // startSession creates one and calls back here; the new empty list then leaves no
            // practice to finish, and the piece is appended.
            if (CurrentPractice != null)
            {
                finishPractice();
            }
            if (CurrentSession == null)
            {
                startSession(piece);
            }
            else CurrentPractices.Add(new PsPractice(piece));
        }

        public void finishPractice()
        {
            CurrentPractice?.finish();
            // Only the references are dropped: entries already added stay in the finished
            // practice, and the next Running state opens new ones for the next practice.
            closeOpenEntries();
        }

        public void interrupt(string interrupt_reason)
        {
            if (CurrentPractice != null)
            {
                CurrentPractice.interrupt(interrupt_reason);
            }
        }

        public void resume(string interrupt_reason)
        {
            if (CurrentPractice != null)
            {
                CurrentPractice.resume(interrupt_reason);
            }
        }

        public void resetOccurred()
        {
            // While playback is running, the result is flushed and fresh entries are opened, so
            // playback after the reset is recorded separately; otherwise the open entries are just
            // dropped.
            if (client.RunningState == PsState.Running)
            {
                updateOpenEntries();
                closeOpenEntries();
                startEntries();
            }
            else
            {
                closeOpenEntries();
            }
        }

        public void addIpmResultFromSheetViewer(PsIpmResult result)
        {

        }

        #region private
        public void runningStateChanged(ISolnoLorPlaybackClient client, PsState currentPlaybackState, PsState previousPlaybackState)
        {
            // Leaving Running does not close entries, so a later Running state keeps adding to the
            // same open entries instead of creating new ones. The flushed result is also re-sent
            // through the client's PitchMonitorResultChanged.
            if (currentPlaybackState == PsState.Running)
            {
                startEntries();
            }
            else
            {
                updateOpenEntries();
                if (currentIpmResult != null)
                {
                    this.client.PitchMonitorResultChanged?.Invoke(currentIpmResult);
                }
            }
        }

        private void startEntries()
        {
            // A playback entry is kept only for MIDI playback without pitch monitoring. Each entry
            // starts now, and the first two also take the sheet's user start tempo.
            if (client.Mode == PsMode.Midi && !client.PitchMonitorEnabled && currentPlaybackEntry == null)
            {
                currentPlaybackEntry = new PlaybackEntry(DateTime.UtcNow, client.CurrentMusicSheet.UserStartTempoInBPM);
                CurrentPractice?.PlaybackEntries.Add(currentPlaybackEntry);
            }

            if (client.PitchMonitorEnabled && currentIpmResult == null)
            {
                currentIpmResult = new PsIpmResult(DateTime.UtcNow, client.CurrentMusicSheet.UserStartTempoInBPM);
                currentIpmResultPracticeId = CurrentPractice?.Id;
                if (CurrentPractice?.IpmEntries?.Contains(currentIpmResult) == false) CurrentPractice?.IpmEntries.Add(currentIpmResult);
            }

            if (client.Record && currentRecordEntry == null)
            {
                currentRecordEntry = new RecordEntry(DateTime.UtcNow);
                CurrentPractice?.RecordEntries.Add(currentRecordEntry);
            }
        }

        private void updateOpenEntries()
        {
            if (currentIpmResult != null)
            {
                if (ipmReporter != null)
                {
                    // The reporter receives the field by reference and may replace the result
                    // object. The result is re-added only if it is missing and belongs to the
                    // current practice; without a reporter nothing is flushed or raised.
                    ipmReporter.setIpmResult(ref currentIpmResult);
                    if (currentIpmResultPracticeId == CurrentPractice?.Id && CurrentPractice?.Id != null)
                    {
                        if (CurrentPractice?.IpmEntries?.Contains(currentIpmResult) == false) CurrentPractice?.IpmEntries.Add(currentIpmResult);
                    }
                    NewIpmResult?.Invoke(currentIpmResult);
                }
            }
        }

        private void closeOpenEntries()
        {
            currentPlaybackEntry = null;
            currentIpmResult = null;
            currentRecordEntry = null;
        }

        #endregion

    }
}
