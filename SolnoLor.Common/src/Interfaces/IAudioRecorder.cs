/*
 * Collects 16-bit audio blocks and exposes the path of the recording file.
 */
#region using directives

using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IAudioRecorder : IDisposable
    {
        void addAudioData(short[] data);

        string getRecordingFilePath();
    }
}
