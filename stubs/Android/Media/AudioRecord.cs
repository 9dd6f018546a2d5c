// Stand-in for Android.Media.AudioRecord (Mono.Android), the microphone: it records the 16-bit PCM of the WAV
// file named by the setting ANDROID_MIC_WAV (first channel, resampled to the asked rate), at real-time pace
// from StartRecording on, and silence after its end or without one. Read blocks as Android's blocking read.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Android.Media
{
    public enum AudioSource { Default = 0, Mic = 1, VoiceUplink = 2, VoiceDownlink = 3, VoiceCall = 4, Camcorder = 5, VoiceRecognition = 6, VoiceCommunication = 7, RemoteSubmix = 8, Unprocessed = 9 }
    public enum ChannelIn { Mono = 16, Stereo = 12 }
    public enum ChannelOut { Mono = 4, Stereo = 12 }
    public enum Encoding { Pcm16bit = 2, Pcm8bit = 3, PcmFloat = 4 }
    public enum RecordState { Stopped = 1, Recording = 3 }

    public class AudioRecord : Java.Lang.Object
    {
        public const int ErrorInvalidOperation = -3;

        private readonly int _sampleRate;
        private readonly short[] _wav;
        private readonly Stopwatch _clock = new Stopwatch();
        private long _samplesRead;

        /// <summary>
        /// Only the rate is used: the source, channel, format and buffer size are ignored, so even
        /// a stereo request yields mono 16-bit samples.
        /// </summary>
        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            _sampleRate = sampleRateInHz;
            string path = System.Environment.GetEnvironmentVariable("ANDROID_MIC_WAV");
            _wav = string.IsNullOrEmpty(path) ? new short[0] : ReadWav(path, sampleRateInHz);
        }

        /// <summary>A tenth of a second of 16-bit mono samples, in bytes.</summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) => sampleRateInHz / 10 * 2;

        public RecordState RecordingState { get; private set; } = RecordState.Stopped;

        public void StartRecording()
        {
            _samplesRead = 0;
            _clock.Restart();
            RecordingState = RecordState.Recording;
        }

        public void Stop()
        {
            RecordingState = RecordState.Stopped;
            _clock.Stop();
        }

        /// <summary>Waits until the samples asked for have been "heard", then copies them.</summary>
        public int Read(short[] audioData, int offsetInShorts, int sizeInShorts)
        {
            if (RecordingState != RecordState.Recording)
                return ErrorInvalidOperation;
            int read = 0;
            while (read < sizeInShorts && RecordingState == RecordState.Recording)
            {
                long heard = _clock.ElapsedTicks * _sampleRate / Stopwatch.Frequency;
                int available = (int)Math.Min(heard - _samplesRead, sizeInShorts - read);
                if (available <= 0)
                {
                    Thread.Sleep(5);
                    continue;
                }
                for (int i = 0; i < available; i++, _samplesRead++)
                    audioData[offsetInShorts + read + i] = _samplesRead < _wav.Length ? _wav[_samplesRead] : (short)0;
                read += available;
            }
            return read;
        }

        /// <summary>
        /// Only stops, so StartRecording works again afterwards; Android frees the recorder, after
        /// which it can't record.
        /// </summary>
        public void Release() => Stop();

        public override void Dispose() => Stop();

        /// <summary>The first channel of a 16-bit PCM WAV file at the given rate (linear interpolation).</summary>
        private static short[] ReadWav(string path, int rate)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(reader.ReadChars(4)) != "RIFF")
                    throw new InvalidDataException(path + " is no WAV file");
                reader.ReadInt32();
                reader.ReadChars(4);
                int channels = 1, fileRate = rate, bits = 16;
                while (true)
                {
                    string id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (id == "fmt ")
                    {
                        byte[] fmt = reader.ReadBytes(size);
                        channels = BitConverter.ToInt16(fmt, 2);
                        fileRate = BitConverter.ToInt32(fmt, 4);
                        bits = BitConverter.ToInt16(fmt, 14);
                    }
                    else if (id == "data")
                    {
                        if (bits != 16)
                            throw new InvalidDataException(path + " is not 16-bit PCM");
                        byte[] data = reader.ReadBytes(size);
                        int frames = data.Length / 2 / channels;
                        long count = (long)frames * rate / fileRate;
                        var samples = new short[count];
                        for (long i = 0; i < count; i++)
                        {
                            double pos = (double)i * fileRate / rate;
                            int k = (int)pos;
                            double frac = pos - k;
                            short a = BitConverter.ToInt16(data, k * 2 * channels);
                            short b = k + 1 < frames ? BitConverter.ToInt16(data, (k + 1) * 2 * channels) : a;
                            samples[i] = (short)Math.Round(a + (b - a) * frac);
                        }
                        return samples;
                    }
                    else
                        reader.ReadBytes(size + (size & 1));
                }
            }
        }
    }
}
