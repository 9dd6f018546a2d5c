/*
 * Disposable settings dialog with a visibility toggle. It is initialized with the display
 * interface and the UI, and is then given microphone levels and told whether the audio input
 * chooser is enabled.
 */
using System;


namespace SolnoLor.Common.Interfaces
{
    public interface ISettingsDialog : IDisposable
    {
        bool Visibility { get; set; }


        void initialize(ISolnoLorSheetMusicDisplayInterface solnoLorInterface, ISolnoLorUI gui);

        void micLevelChanged(float level);

        void audioInputChooserEnabled(bool enabled);
    }
}
