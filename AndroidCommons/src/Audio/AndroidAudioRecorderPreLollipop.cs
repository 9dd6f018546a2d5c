/*
 * Recorder variant that uses the encoder's buffer arrays from GetInputBuffers and GetOutputBuffers
 * in place of the per-index getters. Both arrays are fetched once after the base constructor has
 * started the encoder. Buffers are chosen from them by index, and the output array is fetched
 * again whenever the codec reports InfoOutputBuffersChanged. Chaining, draining and closing all
 * run through the base class.
 */
using Android;
using Android.Content;
using Android.Media;
using Android.Net;

using System;

using AndroidCommons.Core;

using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;

namespace AndroidCommons.Audio
{
    public class AndroidAudioRecorderPreLollipop : AndroidAudioRecorder
    {
        private Java.Nio.ByteBuffer[] inputBuffers;
        private Java.Nio.ByteBuffer[] outputBuffers;

        public AndroidAudioRecorderPreLollipop(string filePath, int samplesPerSecond = 22050, short bitsPerSample = 16, short channels = 1)
            : base(filePath, samplesPerSecond, bitsPerSample, channels)
        {
            // The base constructor has already started the encoder, so the arrays are valid here.
            inputBuffers = _encoder.GetInputBuffers();
            outputBuffers = _encoder.GetOutputBuffers();
        }

        // Older versions have no GetOutputBuffer; the array is fetched anew, as it may have changed.
        protected override Java.Nio.ByteBuffer getOutputBuffer(int index)
        {
            return _encoder.GetOutputBuffers()[index];
        }


        protected override void SaveToFile(byte[] samples)
        {
            try
            {
                if (_encoder != null)
                {
                    // Get byte data into the codec and get it encoded
                    int inputBufferIndex = _encoder.DequeueInputBuffer(0);
                    if (inputBufferIndex >= 0)
                    {
                        _inputBuffer = inputBuffers[inputBufferIndex];
                        _inputBuffer.Clear();
                        _inputBuffer.Put(samples);
                        _encoder.QueueInputBuffer(inputBufferIndex, 0, samples.Length, 0, MediaCodecBufferFlags.None);
                    }

                    _bufferInfo = new MediaCodec.BufferInfo();
                    _outputBufferIndex = _encoder.DequeueOutputBuffer(_bufferInfo, 0);

                    // The loop keeps going past the buffers-changed signal and stops at any other
                    // negative status, such as InfoTryAgainLater.
                    while (_outputBufferIndex >= 0 || _outputBufferIndex == MediaCodec.InfoOutputBuffersChanged)
                    {
                        if (_outputBufferIndex == MediaCodec.InfoOutputBuffersChanged)
                        {
                            // The old array may no longer match the codec's buffers, so it is
                            // fetched again before the next dequeue.
                            outputBuffers = _encoder.GetOutputBuffers();
                            _outputBufferIndex = _encoder.DequeueOutputBuffer(_bufferInfo, 0);
                            continue;
                        }
                        int packetSize = _bufferInfo.Size + 7;
                        // The index from the codec chooses a buffer from the array fetched in the
                        // constructor or refetched when the codec reports a change.
                        _outputBuffer = outputBuffers[_outputBufferIndex];
                        _outData = new byte[packetSize];
                        _outData = addADTStoPacket(_outData, packetSize);

                        _outputBuffer.Position(_bufferInfo.Offset);
                        _outputBuffer.Get(_outData, 7, _bufferInfo.Size);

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
    }
}
