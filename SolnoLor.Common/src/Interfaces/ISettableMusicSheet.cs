/*
 * Writable music sheet that exposes its instruments as ISettableInstrument, a write-only Transpose
 * value and a first-opened flag.
 */
using System;
using System.Collections.Generic;


namespace SolnoLor.Common.Interfaces
{
    public interface ISettableMusicSheet : IMusicSheet, IDisposable
    {
        /// <summary>
        /// The new modifier hides the inherited member of the same name, so the member a caller
        /// gets depends on the static type it uses.
        /// </summary>
        new List<ISettableInstrument> IInitializableInstruments { get; }

        int Transpose { set; }

        bool HasBeenOpenedForTheFirstTime { get; set; }
    }
}
