/*
 * Returns a new partially sequential audio processing pipeline on each call.
 */
using SolnoLor.Common.Interfaces;

namespace TelvaLia
{
    public class PsComponentsFactory
    {
        public static IProcessingPipeline CreateAudioProcessingPipeline()
        {
            return new SolnoLor.AudioAnalysis.Algorithms.Pipeline.PartiallySequentialProcessingPipeline();
        }   
    }
}
