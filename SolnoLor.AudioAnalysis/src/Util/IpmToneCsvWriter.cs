/*
 * Writes IpmTone results as semicolon-separated ASCII text to an IFileStream that is opened in the
 * constructor and stays open until close is called. writeLegend2Csv writes two header lines, one
 * for tone rows and one for timestep rows. writeIpmToneToCsv writes one row starting with qtone
 * for each tone, followed by one row for each timestep result, so the two kinds of row are told
 * apart by that prefix.
 */
using SolnoLor.AudioAnalysis.Algorithms.InstantPitchMonitoring;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.AudioAnalysis.Util
{
    public class IpmToneCsvWriter
    {
        private IFileStream fileStream;

        public IpmToneCsvWriter(IFileStream filestream)
        {
            filestream.open();
            this.fileStream = filestream;
        }

        public void writeLegend2Csv()
        {

                        string qtoneLegend = string.Format("qtone;{0};{1};{2};{3};{4};{5}",
                            "Start.RealValue",
                            "End.RealValue",
                            "BasicExpectedTone.Frequency",
                            "PitchScore",
                            "TimingScore",
                            "GetOverallQualityFeedbackScore()\n"
                            );

                        // The last column name already ends in a newline and the format adds
                        // another, so the header block ends with an empty line.
                        string timestepQidLegend = string.Format("{0};{1};{2};{3}\n",
                            "Timestamp.RealValue",
                            "Length.RealValue",
                            "SpectralSignal",
                            "PitchOffset\n"
                            );

            byte[] qtoneLegendByteArray = System.Text.Encoding.ASCII.GetBytes(qtoneLegend);
            fileStream.write(qtoneLegendByteArray, 0, qtoneLegendByteArray.Length);

            byte[] timestepQidLegendByteArray = System.Text.Encoding.ASCII.GetBytes(timestepQidLegend);
            fileStream.write(timestepQidLegendByteArray, 0, timestepQidLegendByteArray.Length);
        }

        public void writeIpmToneToCsv(IpmTone qtone)
        {
                        // Numbers use three decimals except the frequency, which uses one, so a
                        // start of 1.23456 is written as 1.235. string.Format without a provider
                        // uses the current culture's decimal separator.
                        string qtoneString = string.Format("qtone;{0:0.000};{1:0.000};{2:0.0};{3:0.000};{4:0.000};{5:0.000}\n",
                            qtone.Start.RealValue,
                            qtone.End.RealValue,
                            qtone.BasicExpectedTone.Frequency,
                            qtone.PitchScore,
                            qtone.TimingScore,
                            qtone.getOverallIpmScore()
                            );

                    byte[] qtoneStringByteArray = System.Text.Encoding.ASCII.GetBytes(qtoneString);
                    fileStream.write(qtoneStringByteArray, 0, qtoneStringByteArray.Length);

            // Timestep rows carry no tone identifier and belong to the qtone row written just
            // before them.
            foreach (IpmTone.TimestepResult timestep in qtone.TimestepValues)
            {
                            string timestepQid = string.Format("{0:0.000};{1:0.000};{2:0.000};{3:0.000}\n",
                                timestep.Timestamp.RealValue,
                                timestep.Length.RealValue,
                                timestep.SpectralSignal,
                                timestep.PitchOffset
                                );

                        byte[] timestepByteArray = System.Text.Encoding.ASCII.GetBytes(timestepQid);
                        fileStream.write(timestepByteArray, 0, timestepByteArray.Length);
            }
        }

        public void close()
        {
            fileStream.close();
        }
    }
}
