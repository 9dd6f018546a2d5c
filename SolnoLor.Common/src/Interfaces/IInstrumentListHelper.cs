/*
 * Returns instruments in named groups, each entry pairing a display name with its MIDI instrument.
 */
using SolnoLor.Common.Enums;
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Interfaces
{
    public interface IInstrumentListHelper
    {
        List<Tuple<string, List<Tuple<string, MidiInstrument>>>> getInstruments();
    }
}
