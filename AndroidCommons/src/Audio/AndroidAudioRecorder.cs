/*
 * Encodes 16-bit PCM chunks to AAC with MediaCodec and writes them to a file as ADTS frames. The
 * constructor configures and starts the encoder and creates the output file. Each addAudioData
 * call converts its chunk to bytes and chains a SaveToFile call onto the previous task, so chunks
 * reach the codec one at a time and in arrival order. SaveToFile queues the input and writes every
 * output buffer the codec already has ready, each behind a seven-byte header. Dispose waits for
 * the chain, sends end-of-stream, drains the remaining output, then closes the file and stops the
 * encoder.
 */
using Android;
using Android.Content;
using Android.Media;
using Android.Net;

using System;
using System.IO;

using AndroidCommons.Core;

using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;
using System.Threading.Tasks;

namespace AndroidCommons.Audio
{
    public class AndroidAudioRecorder : IAudioRecorder, IDisposable
    {
        protected FileStream _fileStream;
        protected string _filePath;
        protected string _fileName;

        protected int _samplesPerSecond;
        protected int _channels;
        protected int _bitsPerSample;
        /// <summary>
        /// This counts raw PCM bytes received, not encoded bytes, and calculateRuntime divides it
        /// to get seconds.
        /// </summary>
        protected int _sumBytes;

        protected MediaPlayer _mediaPlayer;

        protected MediaCodec _encoder;
        protected Java.Nio.ByteBuffer _inputBuffer;
        protected Java.Nio.ByteBuffer _outputBuffer;
        protected MediaCodec.BufferInfo _bufferInfo;
        protected int _inputBufferIndex;
        protected int _outputBufferIndex;
        protected byte[] _outData;

        private readonly object _taskLock = new object();
        private Task _lastTask = Task.CompletedTask;

        public AndroidAudioRecorder(string filePath, int samplesPerSecond = 22050, short bitsPerSample = 16, short channels = 1)
        {
            _filePath = filePath;
            _fileName = "IPM_Recording.aac";
            _samplesPerSecond = samplesPerSecond;
            _channels = channels;
            _bitsPerSample = bitsPerSample;
            _sumBytes = 0;

            // Encoding to AAC
            _encoder = MediaCodec.CreateEncoderByType("audio/mp4a-latm");
            MediaFormat mediaFormat = new MediaFormat();
            mediaFormat.SetString(MediaFormat.KeyMime, "audio/mp4a-latm");
            mediaFormat.SetInteger(MediaFormat.KeyChannelCount, _channels);
            mediaFormat.SetInteger(MediaFormat.KeySampleRate, _samplesPerSecond);
            // The bit rate is 64 * 1024 = 65536 bits per second.
            mediaFormat.SetInteger(MediaFormat.KeyBitRate, 64 * 1024);
            mediaFormat.SetInteger(MediaFormat.KeyAacProfile, (int)MediaCodecProfileType.Aacobjectlc);

            _encoder.Configure(mediaFormat, null /* surface */, null /* crypto */, MediaCodecConfigFlags.Encode);
            // FileMode.Create replaces any earlier recording at the same path.
            _fileStream = new FileStream(_filePath + Path.DirectorySeparatorChar + _fileName, FileMode.Create, FileAccess.Write);
            _encoder.Start();
        }

        public string getRecordingFilePath()
        {
            return _filePath + Path.DirectorySeparatorChar + _fileName;
        }

        public void addAudioData(short[] data)
        {
            // Each short becomes two bytes, so 1024 samples give 2048 bytes. BlockCopy copies raw
            // memory, so the bytes are in the platform's byte order.
            byte[] samples = new byte[data.Length * 2];
            Buffer.BlockCopy(data, 0, samples, 0, samples.Length);
            _sumBytes += samples.Length;

            // Encoding runs on a task per chunk, chained so chunks reach the codec one at a time
            // and in order.
            lock (_taskLock)
            {
                // The lambda captures this call's byte array. A continuation runs even if the
                // previous task faulted, and SaveToFile logs its own exceptions, so the chain
                // never stops.
                _lastTask = _lastTask.ContinueWith(t => {
                    SaveToFile(samples);
                }, TaskScheduler.Default);
            }
            
        }

        public void Dispose()
        {
            lock (_taskLock)
            {
                // Waiting while holding the lock keeps addAudioData from extending the chain, so
                // the end-of-stream marker is queued only after every chunk added before Dispose.
                _lastTask.Wait();
            }

            if (_encoder != null && _fileStream != null)
            {
                try
                {
                    // A failure while draining is only logged, so the file and the encoder are
                    // still closed below.
                    drainEncoder();
                }
                catch (Exception ex)
                {
                    Logger.DefaultLogger.logError(LogLevel.ERR, "AndroidAudioRecorder.Dispose", ex);
                }
            }

            if (_fileStream != null)
            {
                _fileStream.Flush();
                _fileStream.Close();
                _fileStream.Dispose();
            }

            if (_encoder != null)
            {
                _encoder.Stop();
                _encoder.Release();
                _encoder = null;
            }
        }

        protected virtual void SaveToFile(byte[] samples)
        {
            try
            {
                if (_encoder != null)
                {
                    // Get byte data into the codec and get it encoded
                    _inputBufferIndex = _encoder.DequeueInputBuffer(-1);
                    if (_inputBufferIndex >= 0)
                    {
                        _inputBuffer = _encoder.GetInputBuffer(_inputBufferIndex);
                        _inputBuffer.Clear();
                        _inputBuffer.Put(samples);
                        // Every chunk is queued with presentation time 0.
                        _encoder.QueueInputBuffer(_inputBufferIndex, 0, samples.Length, 0, MediaCodecBufferFlags.None);
                    }

                    _bufferInfo = new MediaCodec.BufferInfo();
                    // A timeout of 0 takes only the output that is ready now. Output the codec
                    // produces later is written by a later call or by drainEncoder, and any
                    // negative status ends the loop.
                    _outputBufferIndex = _encoder.DequeueOutputBuffer(_bufferInfo, 0);

                    while (_outputBufferIndex >= 0)
                    {
                        // The frame length counts the 7 header bytes, so a 371-byte encoded buffer
                        // gives a 378-byte frame.
                        int packetSize = _bufferInfo.Size + 7;
                        _outputBuffer = _encoder.GetOutputBuffer(_outputBufferIndex);
                        _outData = new byte[packetSize];
                        _outData = addADTStoPacket(_outData, packetSize);

                        _outputBuffer.Position(_bufferInfo.Offset);
                        _outputBuffer.Get(_outData, 7, _bufferInfo.Size);

                        // Codec-config buffers are not written, because each ADTS header already
                        // states the profile, rate and channels. They are still released below.
                        if ((_bufferInfo.Flags & MediaCodecBufferFlags.CodecConfig) == 0)
                        {
                            _fileStream.Write(_outData, 0, packetSize);
                        }
                        _encoder.ReleaseOutputBuffer(_outputBufferIndex, false);
                        _outputBufferIndex = _encoder.DequeueOutputBuffer(_bufferInfo, 0);
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.ERR, "AndroidAudioRecorder.SaveToFile", ex);
            }
        }

        private void drainEncoder()
        {
            // This blocks until an input buffer is free, then queues an empty buffer flagged
            // end-of-stream.
            _inputBufferIndex = _encoder.DequeueInputBuffer(-1);
            if (_inputBufferIndex >= 0)
            {
                _encoder.QueueInputBuffer(_inputBufferIndex, 0, 0, 0, MediaCodecBufferFlags.EndOfStream);
            }

            _bufferInfo = new MediaCodec.BufferInfo();
            // A new BufferInfo starts with no flags set. The loop blocks on each dequeue and stops
            // after the codec returns the buffer flagged end-of-stream, which is still released.
            while ((_bufferInfo.Flags & MediaCodecBufferFlags.EndOfStream) == 0)
            {
                _outputBufferIndex = _encoder.DequeueOutputBuffer(_bufferInfo, -1);
                if (_outputBufferIndex < 0)
                {
                    // Negative status values, such as a format change, carry no buffer to release
                    // and are skipped.
                    continue;
                }

                // Empty buffers are skipped, because the end-of-stream buffer can carry no data.
                if ((_bufferInfo.Flags & MediaCodecBufferFlags.CodecConfig) == 0 && _bufferInfo.Size > 0)
                {
                    int packetSize = _bufferInfo.Size + 7;
                    // The buffer is fetched through the virtual method, so a subclass can supply
                    // it from its own buffer array.
                    _outputBuffer = getOutputBuffer(_outputBufferIndex);
                    _outData = addADTStoPacket(new byte[packetSize], packetSize);
                    _outputBuffer.Position(_bufferInfo.Offset);
                    _outputBuffer.Get(_outData, 7, _bufferInfo.Size);
                    _fileStream.Write(_outData, 0, packetSize);
                }
                _encoder.ReleaseOutputBuffer(_outputBufferIndex, false);
            }
        }

        protected virtual Java.Nio.ByteBuffer getOutputBuffer(int index)
        {
            return _encoder.GetOutputBuffer(index);
        }

        /**
         *  Add ADTS header at the begining of each and every AAC packet.
         *  This is used for playback later
         **/
        protected byte[] addADTStoPacket(byte[] packet, int packetLen)
        {
            // The header fields are fixed: profile 2 is written as profile - 1 = 1 (AAC LC),
            // frequency index 7 is 22050 Hz and channel configuration 1 is mono.
            int profile = 2;  //AAC LC
            int freqIdx = 7;  //22.05KHz
            int chanCfg = 1;  //Mono

            // 0xFF and the high nibble of 0xF9 form the 12-bit sync word. The low nibble 1001
            // marks MPEG-2, layer 0 and no CRC, which is why the header is 7 bytes and not 9.
            packet[0] = (byte)0xFF;
            packet[1] = (byte)0xF9;
            // With the fixed values this is 0x40 + 0x1C + 0 = 0x5C, with the private bit 0.
            packet[2] = (byte)(((profile - 1) << 6) + (freqIdx << 2) + (chanCfg >> 2));
            // The 13-bit frame length is split across three bytes: its top 2 bits go here, the
            // next 8 bits in byte 4 and the low 3 bits in byte 5. For a 378-byte frame the bytes
            // are 0x40, 0x2F and 0x5F.
            packet[3] = (byte)(((chanCfg & 3) << 6) + (packetLen >> 11));
            packet[4] = (byte)((packetLen & 0x7FF) >> 3);
            // 0x1F holds the upper five bits of the buffer-fullness field, set to all ones.
            packet[5] = (byte)(((packetLen & 7) << 5) + 0x1F);
            // 0xFC completes buffer fullness 0x7FF (variable bit rate) and sets the raw-block
            // count minus one to 0, meaning one AAC frame per ADTS frame.
            packet[6] = (byte)0xFC;
            return packet;
        }

        private int calculateRuntime()
        {
            // Whole seconds by integer division. For example, 441000 bytes / (1 * 2 * 22050) = 10.
            return (_sumBytes / (_channels * (_bitsPerSample / 8) * _samplesPerSecond));
        }

        private void playAudioWithMediaPlayer()
        {
            if (_mediaPlayer == null)
            {
                _mediaPlayer = new MediaPlayer();
            }

            // Reset returns a player that was used before to its idle state, so it can take a new
            // data source.
            _mediaPlayer.Reset();

            _mediaPlayer.SetDataSource(getRecordingFilePath());
            _mediaPlayer.Prepare();
            _mediaPlayer.Start();
        }

        private void stopMediaPlayer()
        {
            _mediaPlayer.Stop();
            _mediaPlayer.Release();
        }
    }
}
