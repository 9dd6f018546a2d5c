using System;

namespace SolnoLor.Midi.Messages
{
    /// <summary>
    /// A message of a midi track, channel or meta; a clone copies the message so it can be changed
    /// on its own.
    /// </summary>
    public interface IMidiMessage : ICloneable
    {
    }
}
