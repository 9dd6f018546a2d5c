using System.Collections.Generic;
using SolnoLor.AudioIO;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.MusicalScore.MusicParts
{
    /// <summary>
    /// The positions of the sheet in source time, in order: for each measure its start, the
    /// timestamps of its vertical containers and an empty position at its end (where the iterator
    /// handles the measure's end and its repetition jumps); synchronised audio samples and their
    /// slices are added at their start timestamps.
    /// </summary>
    public class MusicPartManagerIteratorTimeline
    {
        private class Position
        {
            public Fraction Timestamp;
            public bool MeasureEnd;
            public List<ITimelineEntity> Entities = new List<ITimelineEntity>();
        }

        private readonly List<Position> positions = new List<Position>();
        private int currentIndex;

        public MusicPartManagerIteratorTimeline(MusicSheet musicSheet)
        {
            foreach (SourceMeasure measure in musicSheet.SourceMeasures)
            {
                positions.Add(new Position { Timestamp = measure.AbsoluteTimestamp });
                foreach (VerticalSourceStaffEntryContainer container in measure.VerticalSourceStaffEntryContainers)
                {
                    getOrCreatePosition(container.getAbsoluteTimestamp()).Entities.Add(container);
                }
                positions.Add(new Position { Timestamp = Fraction.plus(measure.AbsoluteTimestamp, measure.Duration), MeasureEnd = true });
            }
        }

        private Position getOrCreatePosition(Fraction timestamp)
        {
            int index = positions.FindLastIndex(p => p.Timestamp <= timestamp);
            if (index >= 0 && positions[index].Timestamp == timestamp && !positions[index].MeasureEnd)
            {
                return positions[index];
            }
            Position position = new Position { Timestamp = timestamp };
            positions.Insert(index + 1, position);
            return position;
        }

        public bool atEnd()
        {
            return currentIndex >= positions.Count;
        }

        public Fraction currentTimestamp()
        {
            return positions[currentIndex].Timestamp;
        }

        public List<ITimelineEntity> currentTimelineEntities()
        {
            return new List<ITimelineEntity>(positions[currentIndex].Entities);
        }

        public void moveToNext()
        {
            currentIndex++;
        }

        /// <summary>
        /// Goes to the first position at or after the timestamp that is not a measure end.
        /// </summary>
        public void jumpToTimestamp(Fraction timestamp)
        {
            currentIndex = positions.FindIndex(p => p.Timestamp >= timestamp && !p.MeasureEnd);
            if (currentIndex < 0)
            {
                currentIndex = positions.Count;
            }
        }

        public void addAudioSample(SheetSyncedAudioSample sample)
        {
            getOrCreatePosition(sample.StartTimestamp).Entities.Add(sample);
            foreach (SheetSyncedAudioSampleSlice slice in sample.TimelineSlices)
            {
                getOrCreatePosition(slice.StartTimestamp).Entities.Add(slice);
            }
        }

        public void removeAudioSample(SheetSyncedAudioSample sample)
        {
            foreach (Position position in positions)
            {
                position.Entities.RemoveAll(e => e == sample || e is SheetSyncedAudioSampleSlice slice && slice.ParentSample == sample);
            }
        }
    }
}
