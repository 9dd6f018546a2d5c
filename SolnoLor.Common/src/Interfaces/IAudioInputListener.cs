#region using directives

using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// Notified of the input lifecycle: initialize comes first, then samples and state changes.
    /// </summary>
    public interface IAudioInputListener : IDisposable
    {
        /// <summary>
        /// is called after the module has finished its initialisation
        /// </summary>
        void initialize();

        /// <summary>
        /// is called whenever a new audio sample becomes available
        /// </summary>
        void newSampleAvailable(Object sample);

        /// <summary>
        /// is called whenever the InputState becomes Stopped, Playing or Paused
        /// </summary>
        void stateChangedOccurred(AudioInputState state);
    }
}
