/*
 * Captures 16-bit mono microphone audio through Android's AudioRecord and delivers it in chunks of
 * a fixed size. The constructor builds the recorder and starts a background task that blocks on a
 * manual-reset handle until startCapturing sets it. While the handle is set, the task reads every
 * sample available, builds chunks from them, adds each complete chunk to a three-slot ring buffer
 * and passes it to DataReceived, then waits about 1.3 chunk durations. stopCapturing resets the
 * handle, and Dispose clears the run flag and sets the handle so the task can leave its loop. The
 * cursor, pause and length members return fixed values.
 */
using Android.Media;
using SolnoLor.Common.Collections;
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AndroidCommons.Audio
{
    public class AndroidAudioInput : IAudioInput, IAudioSource, IDisposable
    {
        public int SamplesPerSecond { get; private set; }
        public short BitsPerSample { get; private set; }
        public short Channels { get; private set; }

        public long getAudioCursorPosition()
        {
            return 0L;
        }

        public void setAudioCursorPosition(long sampleNum)
        {
            //NOP
        }

        public string Description { get; private set; }

        public void startCapturing()
        {
            _record.StartRecording();
            // The handle is set only after recording has started, so the background task, blocked
            // in WaitOne until now, never reads from a recorder that is not yet recording. Because
            // the handle is manual-reset, the task keeps looping until stopCapturing resets it.
            _isRunningHandle.Set();
        }

        public void stopCapturing()
        {
            _record.Stop();
            // After the reset, the task blocks at its next WaitOne. A pass through
            // sampleTicker_Elapsed that is already running still completes first.
            _isRunningHandle.Reset();
        }

        private readonly AudioRecord _record;
        private readonly EventWaitHandle _isRunningHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// This handle is only waited on, with a timeout, so each wait lasts the full sampling
        /// interval unless something sets it.
        /// </summary>
        private readonly EventWaitHandle _waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        private readonly int _samplingIntervalMs;
        private readonly int _sampleChunkSize;

        /// <summary>
        /// The partly filled chunk and its sample count carry over between calls to
        /// sampleTicker_Elapsed, so one chunk can be built from several reads.
        /// </summary>
        private short[] _tmpAudioBuffer;
        private int _tmpReceivedSamples;

        public int SampleRateInHz
        {
            get {
                return this.SamplesPerSecond;
            }
        }

        public int SampleChunkSize
        {
            get {
                return this._sampleChunkSize;
            }
        }

        public AudioSourceDataDelegate DataReceived
        {
            get;
            set;
        }

        private bool _run = true;

        public AndroidAudioInput(int samplingRate,int sampleChunksize) {
            this._sampleChunkSize = sampleChunksize;
            this._tmpAudioBuffer = new short[this._sampleChunkSize];
            // The wait between reads is 1.3 times the duration of one chunk, computed with integer
            // division. For example, 1024 samples at 22050 Hz gives 1331200 / 22050 = 60 ms,
            // against a chunk duration of about 46 ms.
            this._samplingIntervalMs = sampleChunksize * 1300 / samplingRate;
            int bufferSize = AudioRecord.GetMinBufferSize(samplingRate, ChannelIn.Mono,
                Encoding.Pcm16bit);

            // The recorder's internal buffer is five times the platform minimum, which gives room
            // for samples that arrive while the task is waiting between reads.
            this._record = new AudioRecord(AudioSource.Mic, samplingRate,
                ChannelIn.Mono, Android.Media.Encoding.Pcm16bit, bufferSize * 5);
            (new Task(this.getSamplesTask)).Start();
        }

        private SolnoLor.Common.Collections.RingBuffer<short[]> _samplesQueue = new RingBuffer<short[]>(3);

        private void getSamplesTask() {
            while (_run) {
                try {
                    // WaitOne without a timeout returns only once the handle is set. _run is
                    // checked again because Dispose sets the handle to wake the task, and without
                    // the check the task would then read from a released recorder.
                    if (_isRunningHandle.WaitOne() && _run) {
                        this.sampleTicker_Elapsed(null);
                        this._waitHandle.WaitOne(this._samplingIntervalMs);
                    }
                } catch (Exception ex) {
                    // Exceptions are logged and the loop continues, so a failed read does not end
                    // capturing.
                    SolnoLor.Common.Logging.Logger.DefaultLogger.logError(SolnoLor.Common.Enums.LogLevel.ERR, "AndroidAudioInput.getSamplesTask", ex);
                }
            }
        }

        private void sampleTicker_Elapsed(object o)
        {
            bool run = true;
            while (run) {
                // Each read asks only for the samples the partial chunk still lacks. For example,
                // with a chunk size of 1024 and 300 samples already buffered, the read asks for
                // 724.
                int neededShorts = this._sampleChunkSize - this._tmpReceivedSamples;
                short[] samples = new short[neededShorts];
                // The loop ends once Read returns zero or a negative error code.
                int numSamples = this._record.Read(samples, 0, neededShorts);
                if (numSamples > 0) {
                    // A read can fill a whole chunk only when nothing was buffered, because the
                    // request is then the full chunk size. In that case the fresh array is queued
                    // directly.
                    if (numSamples == this._sampleChunkSize) {
                        this._samplesQueue.Add(samples);
                        if (this.DataReceived != null) {
                            this.DataReceived(samples);
                        }
                    } else {
                        // A partial read is appended after the samples already buffered.
                        Array.Copy(samples, 0, this._tmpAudioBuffer, this._tmpReceivedSamples, numSamples);
                        this._tmpReceivedSamples += numSamples;
                        // This read supplied exactly the samples that were missing, so the
                        // buffered chunk is now complete.
                        if (numSamples == neededShorts) {
                            this._samplesQueue.Add(this._tmpAudioBuffer);
                            if (this.DataReceived != null) {
                                this.DataReceived(this._tmpAudioBuffer);
                            }
                            // A new array is allocated instead of clearing the old one, because
                            // the completed array has already been queued and passed to
                            // DataReceived.
                            this._tmpAudioBuffer = new short[this._sampleChunkSize];
                            this._tmpReceivedSamples = 0;
                        }
                    }
                } else {
                    run = false;
                }
            }
        }

        public short[] getNextSample_16bit()
        {
            if (this._samplesQueue.Count > 0) {
                // The chunk at index 0 is returned without being removed, so repeated calls with
                // no new data return the same chunk.
                return this._samplesQueue[0];
            } else {
                return null;
            }
        }

        public int getQueueLength()
        {
            return this._samplesQueue.Count;
        }

        public bool endOfDataReached()
        {
            return false;
        }

        public void pause(bool newStatus)
        {
            //NOP
        }

        public bool isPaused()
        {
            return false;
        }

        public long getByteBufferPosition()
        {
            return 0L;
        }

        public long getAudioTotalLength()
        {
            return 1L;
        }

        public void Dispose()
        {
            this._run = false;
            // The task is woken after _run is cleared, so it sees the flag and leaves its loop
            // instead of staying blocked.
            this._isRunningHandle.Set();
            if (this._record.RecordingState == RecordState.Recording) {
                this._record.Stop();
            }
            this._record.Release();
            this._record.Dispose();
        }

        public string Name
        {
            get {
                return this.Description;
            }
        }
    }
}
