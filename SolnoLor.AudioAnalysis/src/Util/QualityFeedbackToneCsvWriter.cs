/*
 * Writes quality tones as semicolon-separated text through an IFileStream that it opens on
 * construction and closes in close. Each tone becomes a line starting with qtone and holding its
 * span, frequency and scores. One line per recorded sample follows it. writeLegend2Csv writes the
 * two matching header lines.
 */
using System;
using SolnoLor.AudioAnalysis.Algorithms.QualityFeedback;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioAnalysis.Util
{
    /// <summary>
    /// This is the helper class to write a given 'QualityFeedbackTone' as .csv file
    /// via a given IFileStream.
    /// </summary>
    public class QualityFeedbackToneCsvWriter
    {
        private IFileStream fileStream;

        public QualityFeedbackToneCsvWriter(IFileStream filestream)
        {
            // The stream is opened at once, so the writer can be used right after construction;
            // close closes the same stream.
            filestream.open();
            fileStream = filestream;
        }

        /// <summary>
        /// Just writes the csv legend.
        /// </summary>
        public void writeLegend2Csv()
        {
            // The first legend line describes qtone lines and the second describes sample lines;
            // the line breaks sit inside the last arguments and the format strings.
            String legend_qtone = String.Format("qtone;{0};{1};{2};{3};{4};{5}",
                "Start.RealValue",
                "End.RealValue",
                "BasicExpectedTone.Frequency",
                "PitchScore",
                "TimingScore",
                "GetOverallQualityFeedbackScore()\n");

            String legend_ts = String.Format("{0};{1};{2};{3}\n",
                "Timestamp.RealValue",
                "Length.RealValue",
                "SpectralSignal",
                "PitchOffset\n");


            // Text is encoded as ASCII, one byte per character.
            byte[] rec_legend_qtone = System.Text.Encoding.ASCII.GetBytes(legend_qtone);
            fileStream.write(rec_legend_qtone, 0, rec_legend_qtone.Length);
            rec_legend_qtone = System.Text.Encoding.ASCII.GetBytes(legend_ts);
            fileStream.write(rec_legend_qtone, 0, rec_legend_qtone.Length);
        }


        /// <summary>
        /// Writes the given 'QualityFeedbackTone' to
        /// a .csv file.
        /// </summary>
        /// <param name="qtone"></param>
        public void writeQualityFeedbackToneToCsv(QualityFeedbackTone qtone)
        {
            // Times and scores are written with three decimals and the frequency with one,
            // formatted with the current culture as interpolated strings are.
            String record = $"qtone;{qtone.Start.RealValue:0.000};{qtone.End.RealValue:0.000};{qtone.BasicExpectedTone.Frequency:0.0};{qtone.PitchScore:0.000};{qtone.TimingScore:0.000};{qtone.getOverallQualityFeedbackScore():0.000}\n";
            byte[] rec = System.Text.Encoding.ASCII.GetBytes(record);
            fileStream.write(rec, 0, rec.Length);

            // Samples are written in list order, which the calculator keeps sorted by timestamp.
            foreach (var tv in qtone.TimestepValues)
            {
                String rec_ts = $"{tv.Timestamp.RealValue:0.000};{tv.Length.RealValue:0.000};{tv.SpectralSignal:0.000};{tv.PitchOffset:0.000}\n";
                rec = System.Text.Encoding.ASCII.GetBytes(rec_ts);
                fileStream.write(rec, 0, rec.Length);
            }
        }

        public void close()
        {
            fileStream.close();
        }
    }
}
