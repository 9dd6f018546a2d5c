using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Audio;

namespace SolnoLor.MainCore
{
    /// <summary>
    /// Holds the factory, the audio source manager and a recorder handle; the recording path is set
    /// when a recording is stopped.
    /// </summary>
    public class Recorder
    {
        protected object recorderLockObject = new object();
        protected readonly ISolnoLorFactory factory;
        protected readonly AudioSourceManager audioSourceManager;
        protected IAudioRecorder audioRecorder;
        private string recordingFilepath;

        public Recorder(ISolnoLorFactory factory, AudioSourceManager audioSourceManager)
        {
            this.factory = factory;
            this.audioSourceManager = audioSourceManager;
        }

        public string RecordingFilepath { get => recordingFilepath; }

        /// <summary>
        /// Writes the microphone chunks to a new recording (16 bit mono) until stopRecording.
        /// </summary>
        public void startRecording(uint samplingFrequency)
        {
            lock (recorderLockObject)
            {
                if (audioRecorder != null || factory == null)
                {
                    return;
                }
                audioRecorder = factory.createAudioOutput((int)samplingFrequency, 16, 1);
                if (audioRecorder != null)
                {
                    audioSourceManager.DataReceived += audioDataReceived;
                }
            }
        }

        /// <summary>
        /// Closes the recording; its file is then the one RecordingFilepath gives.
        /// </summary>
        public void stopRecording()
        {
            lock (recorderLockObject)
            {
                if (audioRecorder == null)
                {
                    return;
                }
                audioSourceManager.DataReceived -= audioDataReceived;
                recordingFilepath = audioRecorder.getRecordingFilePath();
                audioRecorder.Dispose();
                audioRecorder = null;
            }
        }

        private void audioDataReceived(short[] data)
        {
            lock (recorderLockObject)
            {
                audioRecorder?.addAudioData(data);
            }
        }
    }
}
