/*
 * Gives any child of a session entry a DateTime Start.
 */
using System;


namespace SolnoLor.Common.Interfaces
{
    public interface ISessionEntryChild
    {
        DateTime Start { get; }
    }
}
