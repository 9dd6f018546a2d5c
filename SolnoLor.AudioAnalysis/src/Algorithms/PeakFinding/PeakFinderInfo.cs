/*
 * Declares an empty class with no members.
 */
namespace SolnoLor.AudioAnalysis.Algorithms.PeakFinding;

public class PeakFinderInfo
{
}
