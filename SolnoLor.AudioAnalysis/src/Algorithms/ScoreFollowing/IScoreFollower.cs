using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Interfaces;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing { public delegate void ScorePositionChanged(PsCursorPosChangedData scorePositionChangedData); }
