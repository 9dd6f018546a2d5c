/*
 * Disposable repetition navigator control with a visibility toggle, initialized from an
 * ISolnoLorInterface.
 */
using System;


namespace SolnoLor.Common.Interfaces
{
    public interface IRepetitionNavigatorControl : IDisposable
    {
        bool Visibility { get; set; }


        void initialize(ISolnoLorInterface solnoLorInterface);
    }
}
