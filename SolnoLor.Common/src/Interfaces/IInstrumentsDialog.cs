/*
 * An instruments dialog with settable visibility and a settable metronome instrument; initialize
 * connects it to the sheet display interface and the UI.
 */
#region using directives

using SolnoLor.Common.Delegates;
using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IInstrumentsDialog : IDisposable
    {
        bool Visibility { get; set; }
        IInstrument Metronome { set; }

        void initialize(ISolnoLorSheetMusicDisplayInterface solnoLorInterface, ISolnoLorUI gui);
    }
}
