/*
 * Base timing source that turns a millisecond clock, supplied by subclasses, into score positions
 * as Fractions measured from an anchor. The constructor starts a background task that, every
 * LISTENER_UPDATE_INTERVAL ms while polling is not paused, reads the current timestamp and passes
 * it to every ready listener. Tempo changes first freeze the current position into anchorTimestamp
 * and then reset the subclass clock, so time continues from that point at the new tempo.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;
using GalmeTix.Interfaces;
using System.Threading;
using System.Threading.Tasks;
using MainCore.TimingSources.Interfaces;
using MainCore.TimingSources;
using System.Collections.Generic;
using System;

namespace SolnoLor.MainCore.TimingSources
{
    public abstract class AbstractTimingSource : ITimingSource, ITimingSourceEventManager
    {
        /// <summary>
        /// Sleep between polls, in milliseconds.
        /// </summary>
        public static int LISTENER_UPDATE_INTERVAL = 25;

        public PlaybackSettings Settings { get; set; }

        /// <summary>
        /// Static, so one flag governs the poll loops of every instance. It starts as true, so no
        /// time is read until start is called.
        /// </summary>
        protected static bool PAUSE_POLLING = true;

        /// <summary>
        /// Score position at which the subclass clock last read zero. Timestamps are this value
        /// plus the duration of the elapsed milliseconds.
        /// </summary>
        protected Fraction anchorTimestamp = new Fraction(0, 1, 0, true);

        protected Task listenerThread;
        protected List<ITimingSourceListener> listeners = new List<ITimingSourceListener>();

        public AbstractTimingSource()
        {
            listenerThread = new Task(pollTimingSource);
            // The task starts in the base constructor, before subclass fields are set. Its loop
            // has no exit.
            listenerThread.Start();
        }

        public void registerListener(ITimingSourceListener listener)
        {
            lock (listeners)
            {
                listeners.Add(listener);
            }
        }

        public void deregisterListener(ITimingSourceListener listener)
        {
            lock (listeners)
            {
                listeners.Remove(listener);
            }
        }

        public void pollTimingSource()
        {
            while (true)
            {
                Thread.Sleep(LISTENER_UPDATE_INTERVAL);
                if (PAUSE_POLLING)
                {
                    continue;
                }

                Fraction timeAsFraction = getCurrentTimestamp();

                // Listeners are called while the lock is held, on the poll task. Iterating over a
                // copy lets a listener register or deregister during TimeChanged without breaking
                // the loop.
                lock (listeners)
                {
                    foreach (ITimingSourceListener listener in listeners.ToArray())
                    {
                        try
                        {
                            if (listener.ListenerReady())
                            {
                                // TimeChanged / Jump to Beat event is executed here
                                listener.TimeChanged(timeAsFraction);
                            }
                        }
                        catch (Exception)
                        {
                            // A failing listener must not end the poll loop for the others.
                        }
                    }
                }
            }
        }

        public void setBpm(float bpm)
        {
            // Captures the position at the old tempo before the tempo changes. Example: if the
            // clock reads 3000 ms, the Fraction for 3000 ms plus the old anchor becomes the new
            // anchor, and reset then lets the clock start again from zero.
            anchorTimestamp = Fraction.createFromFraction(getCurrentTimestamp());

            if (Settings != null)
            {
                Settings.BeatsPerMinute = bpm;
            }

            reset();
        }

        /// <summary>
        /// Unlike setBpm, the anchor is the given timestamp rather than the current position, so
        /// this also jumps.
        /// </summary>
        public virtual void setTimeAndBpm(Fraction timestamp, float bpm)
        {
            anchorTimestamp = Fraction.createFromFraction(timestamp);

            if (Settings != null)
            {
                Settings.BeatsPerMinute = bpm;
            }

            reset();
        }

        public abstract long getCurrentTimeInMs();

        public abstract Fraction getTimestampForTimeInMs(double timesInMs);

        public abstract void reset();

        public virtual Fraction getCurrentTimestamp()
        {
            // The elapsed milliseconds are converted at the current tempo and then added to the
            // anchor.
            int currentTime = (int) getCurrentTimeInMs();
            Fraction timeAsFraction = getDuration(currentTime);
            var result = Fraction.plus(timeAsFraction, anchorTimestamp);

            return result;
        }

        public abstract Fraction getCurrentAudioDelayRevisedTimestamp();

        public int getWaitingTimeForTimestampInMs(Fraction timestamp)
        {
            Fraction currentTimestamp = getCurrentTimestamp();
            // The result is negative when the timestamp has already passed.
            Fraction waitingDuration = Fraction.minus(timestamp, currentTimestamp);
            return getDurationInMs(waitingDuration);
        }

        public int getDurationInMs(Fraction duration)
        {
            return (int) System.Math.Round(Settings.getDurationInMilliseconds(duration));
        }

        public Fraction getDuration(double milliseconds)
        {
            // Without settings every duration is the same zero Fraction the anchor starts with, so
            // timestamps stay at the anchor.
            if (Settings == null)
            {
                return new Fraction(0, 1, 0, true);
            }
            else
            {
                Fraction duration = Settings.getDurationAsNoteDuration(milliseconds);
                return duration;
            }
        }

        public virtual void start()
        {
            PAUSE_POLLING = false;
        }

        public virtual void pause()
        {
            PAUSE_POLLING = true;
        }
    }
}
