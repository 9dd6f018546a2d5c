/*
 * Plays audio recordings in step with the score on top of looping tempo playback. A recording is
 * loaded and opened in the audio file player, then registered on its sheet and with the iterator.
 * The iterator later fires either score entries, which go to the base class, or whole samples and
 * slices of them, which start the audio at the right offset. Pause and reset also pause the audio
 * player.
 */
using SolnoLor.AudioIO;
using SolnoLor.AudioIO.Interfaces;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Exceptions;
using SolnoLor.Common.Interfaces;
using SolnoLor.MainCore;
using SolnoLor.MusicalScore;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Timers;
using System.Xml.Linq;


namespace MainCore
{
    public class SheetSyncedAudioSamplePlaybackManager : LoopingPlaybackManager, IMusicPartManagerIteratorListener
    {
        protected IMultiAudioFilePlayer audioFilePlayer;

        public SheetSyncedAudioSamplePlaybackManager(
                ISolnoLorInterface solnoLorInterface,
                ITimingSource timingSource,
                IAudioMetronomePlayer audioMetronomePlayer,
                IAudioPlayer audioPlayer,
                IMultiAudioFilePlayer audioFilePlayer,
                IMessageViewer messageViewer)
        : base(solnoLorInterface, timingSource, audioMetronomePlayer, audioPlayer, messageViewer)
        {
            this.audioFilePlayer = audioFilePlayer;
        }

        /// <summary>
        /// Returns null if the factory cannot read the sample or the player fails to open it. In
        /// that case closeAudioFile is called first. The result still has to be passed to
        /// registerAudioSampleTrack.
        /// </summary>
        public virtual SheetSyncedAudioSample loadAudioSampleTrack(
            Stream stream,
            string path,
            AbstractMusicSheet parentSheet,
            SampleFileData parentSampleData,
            string instrument, int semitoneTranspose = 0, float speed = 1.0f)
        {
            string extension = Path.GetExtension(path);
            SheetSyncedAudioSample sample = SheetSyncedAudioSampleFactory.readSample(
                stream, path, parentSheet, parentSampleData, timingSource, instrument,
                audioFilePlayer.playbackLatency(), extension);
            if (sample == null || !( audioFilePlayer.openAudioFileFromStream(stream, path, sample, speed, semitoneTranspose) ))
            {
                audioFilePlayer.closeAudioFile(sample);
                sample = null;
            }

            return sample;
        }

        public virtual void registerAudioSampleTrack(SheetSyncedAudioSample sample)
        {
            // The sample must be in SheetSamples before the timestamps are recalculated, since
            // that recalculation reads SheetSamples.
            sample.ParentSheet.SheetSamples.Add(sample);
            iterator.addAudioSample(sample);
            calculateClosestNextTimestamp();
            // A SampleInstrument is created only when none exists. Appended sheets share the one
            // on their parent music sheet.
            if (sample.ParentSheet is MusicSheet && (sample.ParentSheet as MusicSheet).SampleInstrument == null)
            {
                (sample.ParentSheet as MusicSheet).SampleInstrument = new SampleInstrument(audioFilePlayer);
            }
            else if (sample.ParentSheet is AppendedMusicSheet && (sample.ParentSheet as AppendedMusicSheet).ParentMusicSheet?.SampleInstrument == null)
            {
                (sample.ParentSheet as AppendedMusicSheet).ParentMusicSheet.SampleInstrument = new SampleInstrument(audioFilePlayer);
            }
        }

        public virtual void deregisterAudioSample(SheetSyncedAudioSample sample)
        {
            // Removed from the iterator first so it can no longer fire, then closed in the player
            // and removed from the sheet.
            iterator.removeAudioSample(sample);
            audioFilePlayer.closeAudioFile(sample);
            sample.ParentSheet.SheetSamples.Remove(sample);
        }

        /// <summary>
        /// Any timestamps passed in are replaced by the start of every slice of every sample on the
        /// main and appended sheets.
        /// </summary>
        protected override void calculateClosestNextTimestamp(List<Fraction> timestamps = null)
        {
            timestamps = new List<Fraction>(); // don't calculate based on current entities, but on all audio tracks
            List<AbstractMusicSheet> sheets = new List<AbstractMusicSheet>();
            sheets.Add(musicPartManager.MusicSheet);
            sheets.AddRange(musicPartManager.MusicSheet.AppendedSheets);
            foreach (var sheet in sheets)
            {
                foreach (var sample in sheet.SheetSamples)
                {
                    foreach (var slice in sample.TimelineSlices)
                    {
                        // Slices with negative start timestamps are skipped.
                        if (slice.StartTimestamp.RealValue >= 0.0f)
                        {
                            timestamps.Add(slice.StartTimestamp);
                        }
                    }
                }
            }

            base.calculateClosestNextTimestamp(timestamps);
        }

        public override void pause()
        {
            base.pause();
            audioFilePlayer.pause();
        }

        public override void play()
        {
            base.play();
        }

        public override void reset()
        {
            // Audio is paused before the base reset, unlike pause, which pauses audio after the
            // base call.
            audioFilePlayer.pause();
            base.reset();
        }

        public override void moveToNextFired(List<ITimelineEntity> timelineEntities, MusicPartManagerIterator firingIterator, bool playNotes = true)
        {
            // The score cursor is repositioned only while some audio is playing.
            if (audioFilePlayer.isPlaying())
            {
                updateScoreCursorPosition(resetRequested);
            }

            base.moveToNextFired(timelineEntities, firingIterator, playNotes);
        }

        protected override void processFiredEntity(ITimelineEntity entityToProcess, MusicPartManagerIterator firingIterator, bool playNotes = true)
        {
            // Entity types other than the three handled here are ignored.
            if (entityToProcess is VerticalSourceStaffEntryContainer)
            {
                base.processFiredEntity(entityToProcess, firingIterator, playNotes);
            }
            else if (entityToProcess is SheetSyncedAudioSample)
            {
                audioFilePlayer.setCurrentPositionInMs(entityToProcess as SheetSyncedAudioSample, 0);
                audioFilePlayer.playAudioFile(entityToProcess as SheetSyncedAudioSample);
            }
            else if (entityToProcess is SheetSyncedAudioSampleSlice)
            {
                var slice = entityToProcess as SheetSyncedAudioSampleSlice;
                // The seek is skipped while the track is already playing, so a running track is
                // not restarted at each slice boundary. For example, if the track is stopped and a
                // slice with SampleTimestampInMs 12000 fires, playback starts at 12 s.
                if (!audioFilePlayer.isPlaying(slice.ParentSample))
                {
                    audioFilePlayer.setCurrentPositionInMs(slice.ParentSample, slice.SampleTimestampInMs);
                    audioFilePlayer.playAudioFile(slice.ParentSample);
                }
            }
        }
    }
}
