/*
 * An about dialog with settable visibility; initialize supplies the program and UI interfaces it
 * works with.
 */
#region using directives

using System;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IAboutDialog : IDisposable
    {
        bool Visibility { get; set; }

        void initialize(ISolnoLorInterface solnoLorInterface, ISolnoLorUI gui);
    }
}
