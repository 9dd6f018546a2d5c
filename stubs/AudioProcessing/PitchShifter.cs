// Stand-in for the outside AudioProcessing library's PitchShifter: decodes OGG Vorbis with NVorbis and
// shifts its pitch with NAudio's SMB pitch shifter, giving a 16-bit PCM wave stream.
using System;
using System.IO;
using NAudio.Utils;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NVorbis;

namespace AudioProcessing
{
    /// <summary>
    /// Pitch-shifts audio files into wave streams.
    /// </summary>
    public static class PitchShifter
    {
        /// <summary>
        /// Returns a wave stream positioned at its start; a factor of 2 raises by an octave. With
        /// leaveOpen the input stream stays open.
        /// </summary>
        public static Stream CreatePitchShiftedWaveStreamFromOgg(Stream oggStream, float pitchFactor, bool leaveOpen)
        {
            MemoryStream output = new MemoryStream();
            using (VorbisReader reader = new VorbisReader(oggStream, !leaveOpen))
            {
                ISampleProvider source = new VorbisSampleProvider(reader);
                if (pitchFactor != 1f)
                    source = new SmbPitchShiftingSampleProvider(source) { PitchFactor = pitchFactor };
                using (WaveFileWriter writer = new WaveFileWriter(new IgnoreDisposeStream(output), new WaveFormat(reader.SampleRate, 16, reader.Channels)))
                {
                    float[] buffer = new float[reader.SampleRate * reader.Channels];
                    int read;
                    while ((read = source.Read(buffer)) > 0)
                        writer.WriteSamples(buffer, 0, read);
                }
            }
            output.Position = 0;
            return output;
        }

        private class VorbisSampleProvider : ISampleProvider
        {
            private readonly VorbisReader reader;

            public VorbisSampleProvider(VorbisReader reader)
            {
                this.reader = reader;
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(reader.SampleRate, reader.Channels);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(Span<float> buffer)
            {
                return reader.ReadSamples(buffer);
            }
        }
    }
}
