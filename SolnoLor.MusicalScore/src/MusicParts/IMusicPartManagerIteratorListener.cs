using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;

namespace SolnoLor.MusicalScore.MusicParts
{
    /// <summary>
    /// Told by the iterator about every step (with the timeline entities of the position being
    /// left) and every jump.
    /// </summary>
    public interface IMusicPartManagerIteratorListener
    {
        void moveToNextFired(List<ITimelineEntity> timelineEntities, MusicPartManagerIterator firingIterator, bool playNotes = true);
        void jumpToTimestampFired(Fraction timestamp, MusicPartManagerIterator firingIterator);
    }
}
