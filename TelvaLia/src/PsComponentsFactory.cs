/*
 * Builds the audio processing pipeline, exposing it only through the IProcessingPipeline
 * interface.
 */
using SolnoLor.AudioAnalysis.Algorithms;
using SolnoLor.AudioAnalysis.Algorithms.Pipeline;
using SolnoLor.Common.Interfaces;

namespace TelvaLia
{
    public class PsComponentsFactory
    {
        public static IProcessingPipeline CreateAudioProcessingPipeline()
        {
            // Each call returns a new instance; nothing is cached or shared between callers.
            return new PartiallySequentialProcessingPipeline();
        }
    }
}
