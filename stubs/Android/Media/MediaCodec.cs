// Stand-in for Android.Media MediaCodec and MediaFormat (Mono.Android), the recording encoder: it has no AAC
// encoder; each input buffer queued comes out unchanged as one output buffer (a pass-through codec), so
// callers run their real buffer cycle and write real files.
using System.Collections.Generic;

namespace Android.Media
{
    public enum MediaCodecConfigFlags { None = 0, Encode = 1 }
    public enum MediaCodecBufferFlags { None = 0, KeyFrame = 1, CodecConfig = 2, EndOfStream = 4 }
    public enum MediaCodecProfileType { Aacobjectmain = 1, Aacobjectlc = 2 }

    public class MediaFormat : Java.Lang.Object
    {
        public const string KeyMime = "mime";
        public const string KeyChannelCount = "channel-count";
        public const string KeySampleRate = "sample-rate";
        public const string KeyBitRate = "bitrate";
        public const string KeyAacProfile = "aac-profile";

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void SetString(string name, string value) => _values[name] = value;
        public void SetInteger(string name, int value) => _values[name] = value;
        public string GetString(string name) => _values.TryGetValue(name, out object v) ? v as string : null;
        public int GetInteger(string name) => (int)_values[name];
    }

    public class MediaCodec : Java.Lang.Object
    {
        public const int InfoTryAgainLater = -1;
        public const int InfoOutputBuffersChanged = -3;
        private const int BufferCount = 4, BufferSize = 1 << 16;

        public class BufferInfo : Java.Lang.Object
        {
            public int Offset { get; set; }
            public int Size { get; set; }
            public long PresentationTimeUs { get; set; }
            public MediaCodecBufferFlags Flags { get; set; }
        }

        private readonly Java.Nio.ByteBuffer[] _inputs = new Java.Nio.ByteBuffer[BufferCount];
        private readonly Java.Nio.ByteBuffer[] _outputs = new Java.Nio.ByteBuffer[BufferCount];
        private readonly Queue<int> _freeInputs = new Queue<int>();
        private readonly Queue<int> _freeOutputs = new Queue<int>();
        private readonly Queue<(int index, int size, long pts, MediaCodecBufferFlags flags)> _filledOutputs = new Queue<(int, int, long, MediaCodecBufferFlags)>();
        private bool _started;

        private MediaCodec(string mime)
        {
            for (int i = 0; i < BufferCount; i++)
            {
                _inputs[i] = new Java.Nio.ByteBuffer(BufferSize);
                _outputs[i] = new Java.Nio.ByteBuffer(BufferSize);
            }
        }

        public static MediaCodec CreateEncoderByType(string type) => new MediaCodec(type);

        /// <summary>
        /// The format is ignored here, so any mime, rate or bit rate is accepted; Android's
        /// configure sets the encoder up from the format and throws for one it cannot take.
        /// </summary>
        public void Configure(MediaFormat format, Java.Lang.Object surface, Java.Lang.Object crypto, MediaCodecConfigFlags flags) { }

        public void Start()
        {
            lock (this)
            {
                _freeInputs.Clear(); _freeOutputs.Clear(); _filledOutputs.Clear();
                for (int i = 0; i < BufferCount; i++) { _freeInputs.Enqueue(i); _freeOutputs.Enqueue(i); }
                _started = true;
            }
        }

        public void Stop() { lock (this) _started = false; }

        public void Release() => Stop();

        public Java.Nio.ByteBuffer[] GetInputBuffers() => _inputs;
        public Java.Nio.ByteBuffer[] GetOutputBuffers() => _outputs;
        public Java.Nio.ByteBuffer GetInputBuffer(int index) => _inputs[index];
        public Java.Nio.ByteBuffer GetOutputBuffer(int index) => _outputs[index];

        /// <summary>A free input buffer's index, or InfoTryAgainLater when all are in use (no waiting here).</summary>
        public int DequeueInputBuffer(long timeoutUs)
        {
            lock (this)
            {
                if (!_started)
                    throw new Java.Lang.Exception("IllegalStateException: codec not started");
                // The timeout is ignored and nothing waits here; on Android a positive timeout
                // waits up to that many microseconds and a negative one waits until a buffer is
                // free.
                return _freeInputs.Count > 0 ? _freeInputs.Dequeue() : InfoTryAgainLater;
            }
        }

        /// <summary>"Encodes" the bytes: they go to a free output buffer at offset 0.</summary>
        public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
        {
            lock (this)
            {
                if (_freeOutputs.Count == 0)
                    throw new Java.Lang.Exception("IllegalStateException: no output buffer free");
                int output = _freeOutputs.Dequeue();
                System.Array.Copy(_inputs[index].Data, offset, _outputs[output].Data, 0, size);
                _outputs[output].Clear();
                _filledOutputs.Enqueue((output, size, presentationTimeUs, flags));
                _freeInputs.Enqueue(index);
            }
        }

        public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
        {
            lock (this)
            {
                // The timeout is ignored here too, and the only info code returned is
                // InfoTryAgainLater; Android's codec also reports output format changes.
                if (_filledOutputs.Count == 0)
                    return InfoTryAgainLater;
                var filled = _filledOutputs.Dequeue();
                info.Offset = 0;
                info.Size = filled.size;
                info.PresentationTimeUs = filled.pts;
                info.Flags = filled.flags;
                return filled.index;
            }
        }

        public void ReleaseOutputBuffer(int index, bool render)
        {
            lock (this)
                _freeOutputs.Enqueue(index);
        }
    }
}
