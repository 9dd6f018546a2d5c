/*
 * Main application interface. It joins instrument control, message viewing and the playback
 * client, and is disposable. It adds read access to parameters, the metronome, the impact of
 * dynamic and tempo instructions, the speed trainer loop values, solo attenuation, the original
 * BPM and the recording path. Its requests cover sending feedback, closing the sheet, changing a
 * sheet parameter or a repetition count, and an audio level callback.
 */
using SolnoLor.Common.Delegates;
using SolnoLor.Common.Parametrization;
using SolnoLor.Common.Enums;
using System;

namespace SolnoLor.Common.Interfaces
{
    public interface ISolnoLorInterface : IInstrumentController, IMessageViewer, ISolnoLorPlaybackClient, IDisposable
    {
        Parameters Parameters { get; }

        IInstrument Metronome { get; }

        float DynamicInstructionsImpact { get; }

        float TempoInstructionsImpact { get; }

        bool AudioSourceAvailable { get; }

        LoopValueChangedDelegate SpeedTrainerParameterChangedDelegate { get; set; }

        float SpeedTrainerMultiplicator { get; }

        float OriginalBpm { get; }

        float LoopStartValue { get; }

        float LoopEndValue { get; }

        float LoopStepValue { get; }

        int LoopPauseValue { get; }

        float SoloAttenuationValue { get; }

        string RecordingFilepath { get; }

        void sendFeedback(string senderEmail, string senderName, string feedbackText);

        void closeMusicSheet();

        /// <summary>
        /// The value is typed as object, so at compile time nothing ties it to the parameter
        /// chosen.
        /// </summary>
        void requestMusicSheetParameter(MusicSheetParameters parameter, object value);

        /// <summary>
        /// Takes the index of a repetition and the new user repetition count for it.
        /// </summary>
        void requestRepetitionNumber(int repetitionIndex, int newUserNumberOfRepetitionsValue);

        AudioSourceLevelChangedDelegate AudioSourceLevelChanged { get; set; }
    }
}
