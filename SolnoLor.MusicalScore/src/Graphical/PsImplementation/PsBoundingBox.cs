using System;
using SolnoLor.MusicalScore.Enums;
using SolnoLor.Common.DataObjects;
using SolnoLor.RenderingCommon;

namespace SolnoLor.MusicalScore.Graphical.PsImplementation {

    /// <summary>
    /// Bounding box whose extent can come from the music font metrics of a symbol.
    /// </summary>
    public class PsBoundingBox : BoundingBox {

        /// <summary>
        /// Only records whether the box belongs to a symbol; no font metrics are read and no
        /// rectangle is computed.
        /// </summary>
        public PsBoundingBox(Boolean isSymbol, Object dataObject) : base(dataObject, null, false) {
            this.isSymbol = isSymbol;
        }

        public PsBoundingBox(BoundingBox parent, MusicSymbol symbol, Object dataObject) : base(dataObject, parent, false) {
            // These values are from the FontInfo class and are dependent on the music font.

            FontInfo musicFontInfo = FontInfo.Info;
            // Metrics must be filled before the rectangles below are calculated, since those are
            // derived from them.
            musicFontInfo.fillPsi(this, symbol);

            this.calculateRectangle();
            this.calculateMarginRectangle();
            this.isSymbol = true;
        }

        /// <summary>
        /// Same as the constructor above but scales the font metrics; afterwards both border flags
        /// are cleared.
        /// </summary>
        public PsBoundingBox(BoundingBox parent, MusicSymbol symbol, Object dataObject, float scalefactor = 1f) : base(dataObject, parent, false)  {
            // These values are from the FontInfo class and are dependent on the music font.

            FontInfo musicFontInfo = FontInfo.Info;
            musicFontInfo.fillPsi(this, symbol, scalefactor);

            this.calculateRectangle();
            this.calculateMarginRectangle();
            this.isSymbol = true;
            this.xBordersHaveBeenSet = false;
            this.yBordersHaveBeenSet = false;
        }
    }
}
