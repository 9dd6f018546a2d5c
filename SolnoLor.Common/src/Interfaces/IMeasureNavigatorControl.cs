/*
 * A measure navigation control with settable visibility, connected to the sheet display interface
 * by initialize.
 */
#region using directives

using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IMeasureNavigatorControl : IDisposable
    {
        bool Visibility { get; set; }

        void initialize(ISolnoLorSheetMusicDisplayInterface solnoLorInterface);
    }
}
