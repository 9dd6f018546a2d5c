/*
 * Returns a string for each Fonts value, lists Fonts, and is disposable.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.Enums;

namespace SolnoLor.RenderingCommon
{

    public interface IFontManager : IDisposable
    {

        string getFontRepresentation(Fonts font);

        List<Fonts> checkFontAvailability();
    }


}
