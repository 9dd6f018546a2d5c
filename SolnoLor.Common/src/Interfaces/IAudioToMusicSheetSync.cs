using System;
using System.Collections.Generic;
using SolnoLor.Common.Audio.Wav;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// Aligns score positions with audio time.
    /// </summary>
    public interface IAudioToMusicSheetSync
    {
        /// <summary>
        /// Computes a synchronisation function for the music sheet and the audio file
        /// </summary>
        /// <param name="musicSheet">music sheet</param>
        /// <param name="audioFile">audio file to synchronize to</param>
        /// <returns>a list of pairs where the first items indicate positions in the music sheet which have been synchronized to the audio file,
        /// and the second item indicate the position in the audio file in seconds.</returns>
        List<Tuple<Fraction, float>> synchronize(IMusicSheet musicSheet, AudioFile audioFile);

        /// <summary>
        /// Finds the beat positions in the audio file.
        /// </summary>
        void trackBeat(AudioFile audioFile);
    }
}
