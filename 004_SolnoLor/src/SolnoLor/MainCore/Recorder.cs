using SolnoLor.Common.Interfaces;
using static SolnoLor.Common.DataObjects.HelperObjectManager;
using static SolnoLor.UtilityLib.DataModel.Global;
using SolnoLor.Common.Audio;

namespace SolnoLor.MainCore
{
    /// <summary>
    /// Holds the factory, the audio source manager and a recorder handle; the recording path has no
    /// setter, so it stays null unless a subclass or reflection assigns it.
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
    }
}
