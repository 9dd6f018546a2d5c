/*
 * Takes instrument parameter change requests by instrument id, and manages sound font file paths
 * and the list of available sound fonts.
 */
#region using directives

using SolnoLor.Common.Enums;
using System.Collections.Generic;

#endregion

namespace SolnoLor.Common.Interfaces
{
    public interface IInstrumentController
    {
        void setSoundFontFilePath(MidiInstrument soundId, string path);
        List<MidiInstrument> AvailableSoundFonts { get; }

        /// <summary>
        /// value is untyped, so its runtime type has to suit the parameter being set.
        /// </summary>
        void requestInstrumentParameter(int instrumentId, InstrumentParameters parameter, object value);
    }
}
