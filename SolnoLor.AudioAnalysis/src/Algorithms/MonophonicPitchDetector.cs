/*
 * Declares the callback raised after a HistoryMaker iteration, with its timestamp and whether
 * entries changed.
 */
using SolnoLor.AudioAnalysis.Algorithms;
using SolnoLor.Common.Audio;
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.VoiceData;

namespace SolnoLor.AudioAnalysis.Algorithms
{
    public delegate void HistoryMakerIterationFinished(HistoryMaker historyMaker, AudioTimestamp timestamp, bool historyEntriesChanged);
}
