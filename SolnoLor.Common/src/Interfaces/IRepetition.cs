/*
 * Describes one repetition in a sheet: its source measure range, number of endings, default
 * repetition count, a settable user count, and start and end indices.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IRepetition
    {
        int DefaultNumberOfRepetitions { get; }

        int FirstSourceMeasureNumber { get; }

        int LastSourceMeasureNumber { get; }

        int NumberOfEndings { get; }


        int UserNumberOfRepetitions { get; set; }


        int StartIndex { get; }

        int EndIndex { get; }
    }
}
