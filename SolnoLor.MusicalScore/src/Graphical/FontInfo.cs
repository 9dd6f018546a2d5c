/*
 * Keeps one shared table that maps each MusicSymbol value to its glyph character in the music
 * font, a height scale factor, a relative anchor point and relative margins, and turns these into
 * layout borders. The static instance is built when the type is initialized: the constructor runs
 * createSymbols, which pairs the enum values with three parallel array literals and with
 * consecutive characters starting at code point 33. Glyph sizes are not known at that point, so
 * initialize must be called with a text measurer, which stores each glyph's bounding box through
 * addBoundingBox. After that, fillPsi and getCenterDistance turn box, anchor and margins into
 * borders measured from the anchor. The lookup getters log a fatal error and return a fallback for
 * an unknown symbol, while fillPsi and addBoundingBox let the dictionary's KeyNotFoundException
 * propagate.
 */
using SolnoLor.Common.DataObjects;
using SolnoLor.MusicalScore.Enums;
using System;
using System.Collections.Generic;
using System.Reflection;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Logging;
using SolnoLor.RenderingCommon;


namespace SolnoLor.MusicalScore.Graphical
{
    /// <summary>
    /// Helper class that knows all symbols with its size and position information. Singleton.
    /// </summary>
    public class FontInfo
    {
        #region Fields

        /// <summary>
        /// One entry per MusicSymbol once construction finishes. The values are SymbolInfo class
        /// instances, so anyone holding a reference from getSymbolInfo sees later changes such as
        /// the bounding box set by initialize. The field is readonly only as a reference; the
        /// dictionary contents stay mutable through updateSymbol and addBoundingBox.
        /// </summary>
        protected readonly Dictionary<MusicSymbol, SymbolInfo> symbolMapping = new Dictionary<MusicSymbol, SymbolInfo>();

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        protected FontInfo()
        {
            // Fills symbolMapping with glyph, scale factor, center and margins for every enum
            // value; bounding boxes stay at their default until initialize runs.
            createSymbols();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Convenient access to the font information object.
        /// </summary>
        public static FontInfo Info
        {
            // Returns the single instance created by the static field initializer of info, so
            // every caller shares one symbol table and sees the same updates.
            get { return info; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Must run once, after the singleton exists, before bounding boxes are used by fillPsi,
        /// getBoundingBox or getCenterDistance. For every enum value it measures the glyph's
        /// width-to-height ratio in the SolnoLor regular font and stores a box whose height is the
        /// symbol's scale factor and whose width is that height times the ratio. The measurer is
        /// used only during this call and is not kept.
        /// </summary>
        public static void initialize(ITextMeasurer textMeasurer)
        {
            // Enum.GetValues returns the values sorted by their underlying value, the same order
            // createSymbols used, so the two loops walk the symbols identically.
            Array values = Enum.GetValues(typeof(MusicSymbol));
            for (int i = 0; i < values.Length; ++i)
            {
                 MusicSymbol symbol = (MusicSymbol)values.GetValue(i);
                 // The scale factor is used directly as the box height. An unknown symbol returns
                 // -1 here after logging, which then flows into a negative size.
                 float scaleFactor = info.getScaleFactor(symbol);
                 // The ratio is width divided by height for the glyph string, so it does not
                 // depend on any font size; the scale factor alone sets the absolute size.
                 float ratio = textMeasurer.computeTextWidthToHeightRatio(info.getString(symbol), Fonts.SolnoLor, FontStyles.Regular);
                 // Example: ratio 0.5 and scale factor 3 give a box 1.5 wide and 3 high; a scale
                 // factor of 1 makes the height exactly one unit.
                 SizeF_2D symbolSize = new SizeF_2D(ratio * scaleFactor, scaleFactor);
                 // Reads the same enum value as symbol; addBoundingBox throws if the symbol has no
                 // entry, which cannot happen for values added by createSymbols.
                 info.addBoundingBox((MusicSymbol)values.GetValue(i), symbolSize);
            }
        }

        /// <summary>
        /// Converts the bounding box into x-y coordinates for the SymbolInfo.
        /// <param name="psi">The PSI to fill out</param>
        /// <param name="symbol">The MusicSymbol</param>
        /// </summary>
        public void fillPsi(BoundingBox psi, MusicSymbol symbol)
        {
            // Delegates with scale 1, so the borders come out in the same units as the stored
            // bounding box.
            fillPsi(psi, symbol, 1);
        }

        /// <summary>
        /// Converts the bounding box into x-y coordinates for the SymbolInfo with a scale factor.
        /// <param name="psi">The PSI to fill out</param>
        /// <param name="symbol">The MusicSymbol</param>
        /// <param name="scaleFactor">The scale factor</param>
        /// </summary>
        public void fillPsi(BoundingBox psi, MusicSymbol symbol, float scaleFactor)
        {
            // The local named info is the symbol's SymbolInfo and hides the static singleton field
            // of the same name inside this method. An unknown symbol throws KeyNotFoundException
            // here rather than being logged.
            FontInfo.SymbolInfo info = symbolMapping[symbol];
            SizeF_2D boundingBox = info.boundingBox;
            PointF_2D center = info.center;
            // The center stores fractions of the box, so multiplying by width and height gives the
            // anchor's distance from the box's left and top edges.
            SizeF_2D centerDistance = new SizeF_2D(boundingBox.Width * center.X, boundingBox.Height * center.Y);
            SymbolMargins margins = info.margins;
            // All borders are measured from the anchor, so left and top are negative and right and
            // bottom positive, meaning y grows downward. Example: box 2 by 3 with center (0.5,
            // 0.5) gives a center distance of 1 by 1.5, hence left -1, right 1, top -1.5, bottom
            // 1.5 before scaling.
            psi.BorderLeft = -centerDistance.Width * scaleFactor;
            psi.BorderRight = (boundingBox.Width - centerDistance.Width) * scaleFactor;
            psi.BorderTop = -centerDistance.Height * scaleFactor;
            psi.BorderBottom = (boundingBox.Height - centerDistance.Height) * scaleFactor;
            // Margin borders widen the plain borders by a fraction of the box size on each side,
            // then everything is multiplied by the scale factor. With the box above and margins
            // 0.1 all round: left -1.2, right 1.2, top -1.8, bottom 1.8; a scale factor of 2
            // doubles each value.
            psi.BorderMarginLeft = (-centerDistance.Width - boundingBox.Width * margins.Left) * scaleFactor;
            psi.BorderMarginRight = (boundingBox.Width - centerDistance.Width + boundingBox.Width * margins.Right) * scaleFactor;
            // Top and bottom use the box height with margins.Top and margins.Bottom, so a margin
            // of 0 leaves the margin border equal to the plain border.
            psi.BorderMarginTop = (-centerDistance.Height - boundingBox.Height * margins.Top) * scaleFactor;
            psi.BorderMarginBottom = (boundingBox.Height - centerDistance.Height + boundingBox.Height * margins.Bottom) * scaleFactor;
        }

        /// <summary>
        /// Adds symbol information that was not known before
        /// </summary>
        /// <param name="symbol">The symbol to update</param>
        /// <param name="newSymbolInfo">The symbol info</param>
        public void updateSymbol(MusicSymbol symbol, SymbolInfo newSymbolInfo)
        {
            // The indexer adds the entry when the symbol is absent and replaces it when present,
            // so nothing is thrown in either case. The stored object is the caller's own
            // reference, so later edits to it change the table.
            symbolMapping[symbol] = newSymbolInfo;
        }

        /// <summary>
        /// Gets the information of a given music symbol.
        /// </summary>
        /// <param name="symbol">The music symbol</param>
        /// <returns>Some information about the symbol, or an empty information, if the symbol is unknown</returns>
        public SymbolInfo getSymbolInfo(MusicSymbol symbol)
        {
            // Any exception from the lookup, in practice a missing key, is caught so that
            // rendering can continue with a fallback.
            try
            {
                // Returns the stored object itself, so changes made through it affect every later
                // lookup of this symbol.
                return symbolMapping[symbol];
            }
            catch (Exception ex)
            {
                // Uses reflection to build the log prefix from the class and method name, for
                // example "FontInfo: getSymbolInfo".
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.LL_FATAL, methodBase.DeclaringType.Name + ": " + methodBase.Name, ex);
                // The fallback has an empty glyph string, Id 0, scale factor 0 and default center
                // and margins; it is not added to the dictionary.
                return new SymbolInfo("");
            }
        }

        /// <summary>
        /// Gets the bounding box of a given music symbol.
        /// </summary>
        /// <param name="symbol">The music symbol</param>
        /// <returns>A size, or an empty size if the symbol is unknown</returns>
        public SizeF_2D getBoundingBox(MusicSymbol symbol)
        {
            try
            {
               // Before initialize has run, this returns the default box stored by createSymbols
               // rather than throwing.
               return symbolMapping[symbol].boundingBox;
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.LL_FATAL, methodBase.DeclaringType.Name + ": " + methodBase.Name, ex);
                // For an unknown symbol the caller gets a freshly constructed default size after
                // the error is logged.
                return new SizeF_2D();
            }
        }

        /// <summary>
        /// Called by initialize for each symbol. Unlike updateSymbol it requires an existing entry:
        /// the indexer read throws KeyNotFoundException for an unknown symbol and this method does
        /// not catch it. Only the bounding box changes; glyph, Id, scale factor, center and margins
        /// are kept.
        /// </summary>
        public void addBoundingBox(MusicSymbol symbol, SizeF_2D boundingBox)
        {
            // Get...
            SymbolInfo symbolInfo = symbolMapping[symbol];

            // Update...
            symbolInfo.boundingBox = boundingBox;
            // The entry is removed and added again with the same SymbolInfo reference, whose box
            // was already set above, so the key maps to the updated object afterwards.
            symbolMapping.Remove(symbol);
            symbolMapping.Add(symbol, symbolInfo);
        }

        /// <summary>
        /// Takes the SymbolInfo directly instead of a MusicSymbol, so it also works on objects not
        /// stored in the table and never logs or throws for a missing key. It uses the same
        /// box-times-center formula as fillPsi, without margins or scaling.
        /// </summary>
        public SizeF_2D getCenterDistance(SymbolInfo symbol)
        {
            SizeF_2D boundingBox = symbol.boundingBox;
            PointF_2D center = symbol.center;
            // Example: box 4 by 2 with center (0, 1) gives (0, 2), an anchor at the bottom-left
            // corner of the glyph.
            SizeF_2D centerDistance = new SizeF_2D(boundingBox.Width * center.X, boundingBox.Height * center.Y);
            return centerDistance;
        }

        /// <summary>
        /// Gets the string representation of a given music symbol as it appears in the music font.
        /// </summary>
        /// <param name="symbol">The music symbol</param>
        /// <returns>The representation, or null, if the symbol is unknown</returns>
        public string getString(MusicSymbol symbol)
        {
            try
            {
                // The string is the single character assigned in createSymbols, which initialize
                // passes to the text measurer.
                return symbolMapping[symbol].Symbol;
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.LL_FATAL, methodBase.DeclaringType.Name + ": " + methodBase.Name, ex);
                // Returns null after logging; a caller passing the result on must handle null.
                return null;
            }
        }

        /// <summary>
        /// Returns the height scale factor set in createSymbols, which initialize uses as the box
        /// height.
        /// </summary>
        public float getScaleFactor(MusicSymbol symbol)
        {
            try
            {
                return symbolMapping[symbol].scaleFactor;
            }
            catch (Exception ex)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.LL_FATAL, methodBase.DeclaringType.Name + ": " + methodBase.Name, ex);
                // The -1 fallback is outside the range of real scale factors, all of which are
                // positive in the table.
                return -1;
            }
        }

        /// <summary>
        /// Creates the information of all music symbols.
        /// </summary>
        private void createSymbols()
        {
            // Heights of the glyphs in layout units, listed by position in enum order. Entry n
            // belongs to the nth enum value from Enum.GetValues; the trailing comments are labels
            // only and are not checked against the enum.
            float[] scaleFactors =
                {
                    1,                          // BAR_SINGLE
                    1,                          // BAR_DOUBLE_LIGHT

                    3,                          // CLEF_G
                    3,                          // CLEF_F
                    3,                          // CLEF_C

                    3,                          // RESTl
                    3,                          // REST_HALF
                    3,                          // REST_QUARTER
                    3,                          // REST_8
                    3,                          // REST_16

                    1,                          // TIME_COMMON
                    1,                          // TIME_CUT

                    7,                          // MARKER_TRILL
                    3.5f,                       // MARKER_MORDENT

                    4.1f,                       // NOTE_WHOLE
                    1,                          // NOTE_HALF_UP
                    1,                          // NOTE_HALF_DOWN
                    2,                          // NOTE_QUARTER_UP
                    3.4f,                       // NOTE_QUARTER_DOWN
                    0.6f,                       // NOTE_8_UP
                    0.6f,                       // NOTE_8_DOWN
                    3,                          // NOTE_16_UP
                    2,                          // NOTE_16_DOWN
                    3,                          // NOTE_32_UP
                    4,                          // NOTE_32_DOWN
                    5,                          // NOTE_64_UP
                    2.2f,                       // NOTE_64_DOWN
                    2.55f,                      // NOTE_128_UP
                    2.5f,                       // NOTE_128_DOWN
                    2.2f,                       // NOTE_256_UP

                    1,                          // FLAG_8_UP
                    2,                          // FLAG_8_DOWN            
                    2,                          // FLAG_16_UP
                    2,                          // FLAG_16_DOWN
                    2,                          // FLAG_32_UP
                    2,                          // FLAG_32_DOWN
                    2,                          // FLAG_64_UP
                    2,                          // FLAG_64_DOWN
                    2,                          // FLAG_128_UP
                    2,                          // FLAG_128_DOWN
                    2,                          // FLAG_256_UP

                    0.4f,                       // ACC_DOUBLE_FLAT
                    1,                          // ACC_FLAT
                    1,                          // ACC_NATURAL
                    1,                          // ACC_SHARP
                    0.2f,                       // ACC_DOUBLE_SHARP

                    1,                          // AUG_DOT               
                    1.5f,                       // ARPEGGIATO_UP
                    1.5f,                       // ARPEGGIATO_DOWN
                    1.5f,                       // FERMATA_UP
                    2.25f,                      // FERMATA_DOWN

                    1.2719216f,                 // TEMPO_METRONOME_0
                    1.2719216f,                 // TEMPO_METRONOME_1
                    1.2719216f,                 // TEMPO_METRONOME_2
                    1.2719216f,                 // TEMPO_METRONOME_3
                    2.7f,                       // TEMPO_QUARTER_EQUALS
                    3,                          // TEMPO_8TH_EQUALS
                    2,                          // TEMPO_EIGHTH_EQUALSn

                    7.987f,                     // OCTAVE_UP_LINE1
                    7.987f,                     // OCTAVE_UP_LINE2
                    7.987f,                     // OCTAVE_DOWN_LINE1
                    7.987f,                     // OCTAVE_DOWN_LINE2
                    4.228f,                     // PEDAL_DOWN_1
                    4.228f,                     // PEDAL_UP_1
                    4.228f,                     // PEDAL_DOWN_2
                    4.228f,                     // PEDAL_UP_2

                    1.25f,                      // DYNAM_MARK_PPP
                    0.75f,                      // DYNAM_MARK_PP
                    1.05f,                      // DYNAM_MARK_P
                    0.85f,                      // DYNAM_MARK_MP
                    1.05f,                      // DYNAM_MARK_MF
                    1.1f,                       // DYNAM_MARK_F
                    2,                          // DYNAM_MARK_FF
                    1.9f,                       // DYNAM_MARK_FFF
                    1.2f,                       // DYNAM_MARK_FP
                    1.2f,                       // DYNAM_MARK_SF
                    1.35f,                      // DYNAM_MARK_SFZ
                    1.2f,                       // DYNAM_MARK_SFP
                    1.2f,                       // DYNAM_MARK_SFPP
                    1.4f,                       // DYNAM_MARK_FZ
                    1.7f,                       // DYNAM_MARK_SFFZ
                    1.8f,                       // DYNAM_MARK_P_PP
                    1.09f,                      // DYNAM_MARK_F_P
                    0.77f,                      // DYNAM_MARK_S_F_Z
                    3,                          // DYNAM_MARK_RF
                    1.3f,                       // GLISS_LINE
                    1.2f,                       // SLUR_END
                    1.45f,                      // SLUR_START
                    1.45f,                      // TIE_END
                    1.4f,                       // TIE_START
                    1.4f,                       // OFFSET_NOTATION_1
                    2.2f                        // NOTE_FLAG_UP
                };

            // Anchor of each glyph as a fraction of its bounding box, x from the left edge and y
            // from the top edge, in the same enum order as scaleFactors. (0.5, 0.5) anchors at the
            // middle, (0, 1) at the bottom-left and (0, 0) at the top-left corner.
            PointF_2D[] centers =
                {
                    new PointF_2D (0.5f, 0.5f),                             // BAR_SINGLE
                    new PointF_2D (0.5f, 0.5f),                             // BAR_DOUBLE_LIGHT

                    new PointF_2D (0, 1),                                   // CLEF_G
                    new PointF_2D (0, 0),                                   // CLEF_F
                    new PointF_2D (0, 1),                                   // CLEF_C

                    new PointF_2D (0, 0),                                   // RESTl
                    new PointF_2D (0, 1),                                   // REST_HALF
                    new PointF_2D (0, 0),                                   // REST_QUARTER
                    new PointF_2D (0, 1),                                   // REST_8
                    new PointF_2D (0, 0),                                   // REST_16

                    new PointF_2D (0.5f, 0.5f),                             // TIME_COMMON
                    new PointF_2D (0.5f, 0.5f),                             // TIME_CUT

                    new PointF_2D (0.5319149f, 0.62056077f),                // MARKER_TRILL
                    new PointF_2D (0.27322406f, 0.30597016f),               // MARKER_MORDENT

                    new PointF_2D (0.5f, 0.505f),                           // NOTE_WHOLE
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_HALF_UP
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_HALF_DOWN
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_QUARTER_UP
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_QUARTER_DOWN
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_8_UP
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_8_DOWN
                    new PointF_2D (0.43243244f, 0.45149255f),               // NOTE_16_UP
                    new PointF_2D (0.26666668f, 0.13432837f),               // NOTE_16_DOWN
                    new PointF_2D (0.40336135f, 0.09701493f),               // NOTE_32_UP
                    new PointF_2D (0.4903846f, 0.07089552f),                // NOTE_32_DOWN
                    new PointF_2D (0.5572917f, 0.05970149f),                // NOTE_64_UP
                    new PointF_2D (0.4040404f, 0.73134327f),                // NOTE_64_DOWN
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_128_UP
                    new PointF_2D (0.5f, 0.5f),                             // NOTE_128_DOWN
                    new PointF_2D (0.5f, 0.73134327f),                      // NOTE_256_UP

                    new PointF_2D (0.5f, 0.5f),                             // FLAG_8_UP
                    new PointF_2D (0, 0),                                   // FLAG_8_DOWN
                    new PointF_2D (0, 0),                                   // FLAG_16_UP
                    new PointF_2D (0, 0),                                   // FLAG_16_DOWN
                    new PointF_2D (0, 0),                                   // FLAG_32_UP
                    new PointF_2D (0, 0),                                   // FLAG_32_DOWN
                    new PointF_2D (0, 0),                                   // FLAG_64_UP
                    new PointF_2D (0, 0),                                   // FLAG_64_DOWN
                    new PointF_2D (0, 0),                                   // FLAG_128_UP
                    new PointF_2D (0, 0),                                   // FLAG_128_DOWN
                    new PointF_2D (0, 0),                                   // FLAG_256_UP
                    new PointF_2D (0.5f, 0.5f),                             // ACC_DOUBLE_FLAT
                    new PointF_2D (0.5f, 0.8395522f),                       // ACC_FLAT
                    new PointF_2D (0.5f, 0.67537314f),                      // ACC_NATURAL
                    new PointF_2D (0.5f, 0.58208954f),                      // ACC_SHARP
                    new PointF_2D (0.5f, 0.5f),                             // ACC_DOUBLE_SHARP

                    new PointF_2D (0.5f, 0.5f),                             // AUG_DOT
                    new PointF_2D (0.5f, 0.5f),                             // ARPEGGIATO_UP
                    new PointF_2D (0.5f, 0.5f),                             // ARPEGGIATO_DOWN
                    new PointF_2D (0.5f, 0.6958955f),                       // FERMATA_UP
                    new PointF_2D (0.5f, 0.6958955f),                       // FERMATA_DOWN

                    new PointF_2D (0.5f, 1f),                               // TEMPO_METRONOME_0
                    new PointF_2D (0.5f, 1f),                               // TEMPO_METRONOME_1
                    new PointF_2D (0.5f, 1f),                               // TEMPO_METRONOME_2
                    new PointF_2D (0.5f, 1f),                               // TEMPO_METRONOME_3
                    new PointF_2D (0.5f, 0.5f),                             // TEMPO_QUARTER_EQUALS
                    new PointF_2D (0.5f, 0.5f),                             // TEMPO_8TH_EQUALS
                    new PointF_2D (0.5f, 0.5f),                             // TEMPO_EIGHTH_EQUALS

                    new PointF_2D (0.63f, 0.5448f),                         // OCTAVE_UP_LINE1
                    new PointF_2D (0.63f, 0.667f),                          // OCTAVE_UP_LINE2
                    new PointF_2D (0.63f, 0.5448f),                         // OCTAVE_DOWN_LINE1
                    new PointF_2D (0.63f, 0.667f),                          // OCTAVE_DOWN_LINE2
                    new PointF_2D (0.2f, 0.224f),                           // PEDAL_DOWN_1
                    new PointF_2D (0.2f, 0.4067f),                          // PEDAL_UP_1
                    new PointF_2D (0.2f, 0.224f),                           // PEDAL_DOWN_2
                    new PointF_2D (0.2f, 0.4067f),                          // PEDAL_UP_2
                            
                    new PointF_2D (0.5f, 0.653f),                           // DYNAM_MARK_PPP
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_PP
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_P
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_MP
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_MF
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_F
                    new PointF_2D (0.52f, 0.925f),                          // DYNAM_MARK_FF
                    new PointF_2D (0.5f, 1f),                               // DYNAM_MARK_FFF
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_FP
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_SF
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_SFZ
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_SFP
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_SFPP
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_FZ
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_SFFZ
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_P_PP
                    new PointF_2D (0.5f, 0.634f),                           // DYNAM_MARK_F_P
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_S_F_Z
                    new PointF_2D (0.5f, 0.5f),                             // DYNAM_MARK_RF

                    new PointF_2D (0.5f, 0.5f),                             // GLISS_LINE
                    new PointF_2D (0.5f, 0.5f),                             // SLUR_END
                    new PointF_2D (0.45f, 1f),                              // SLUR_START
                    new PointF_2D (0.45f, 1f),                              // TIE_END
                    new PointF_2D (0.5f, 0.5f),                             // TIE_START
                    new PointF_2D (0.5f, 0.5f),                             // OFFSET_NOTATION_1

                    new PointF_2D (0.5f, 0.5f)                              // NOTE_FLAG_UP

                };

            // Left, right, top and bottom margins as fractions of the box width and height, used
            // by fillPsi to build the margin borders, again one entry per enum position.
            SymbolMargins[] margins =
                    {
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // BAR_SINGLE
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // BAR_DOUBLE_LIGHT

                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // CLEF_G
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // CLEF_F
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // CLEF_C

                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // RESTl
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // REST_HALF
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // REST_QUARTER
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // REST_8
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // REST_16

                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // TIME_COMMON
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // TIME_CUT

                    new SymbolMargins (0.05f, 0.05f, 0.05f, 0.05f), // MARKER_TRILL
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // MARKER_MORDENT

                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_WHOLE
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // NOTE_HALF_UP
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // NOTE_HALF_DOWN
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // NOTE_QUARTER_UP
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // NOTE_QUARTER_DOWN
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_8_UP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_8_DOWN
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_16_UP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_16_DOWN
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_32_UP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_32_DOWN
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),     // NOTE_64_UP
                    new SymbolMargins (0.1f, 0.1f, 0.05f, 0.05f),  // NOTE_64_DOWN
                    new SymbolMargins (0.1f, 0.1f, 0.05f, 0.05f),  // NOTE_128_UP
                    new SymbolMargins (0.1f, 0.1f, 0.05f, 0.05f),  // NOTE_128_DOWN
                    new SymbolMargins (0.05f, 0.05f, 0.05f, 0.05f),   // NOTE_256_UP

                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // FLAG_8_UP
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_8_DOWN
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_16_UP
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_16_DOWN
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_32_UP
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_32_DOWN
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_64_UP
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_64_DOWN
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_128_UP
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_128_DOWN
                    new SymbolMargins (0.2f, 0.2f, 0, 0),                 // FLAG_256_UP

                    new SymbolMargins (0.7f, 0.7f, 0.7f, 0.7f),       // ACC_DOUBLE_FLAT
                    new SymbolMargins (0.2f, 0.2f, 0.3f, 0.3f),    // ACC_FLAT
                    new SymbolMargins (0.2f, 0.2f, 0.3f, 0.3f),   // ACC_NATURAL
                    new SymbolMargins (0.1f, 0.1f, 0.2f, 0.2f),     // ACC_SHARP
                    new SymbolMargins (0.1f, 0.1f, 1, 1),         // ACC_DOUBLE_SHARP

                    new SymbolMargins (0.1f, 0.1f, 0.2f, 0.2f),    // AUG_DOT
                    new SymbolMargins (0.3f, 0.3f, 0.2f, 0.2f),      // ARPEGGIATO_UP
                    new SymbolMargins (0.3f, 0.3f, 0.2f, 0.2f),      // ARPEGGIATO_DOWN
                    new SymbolMargins (0, 0, 0.2f, 0.2f),                 // FERMATA_UP
                    new SymbolMargins (0, 0, 0.2f, 0.2f),                 // FERMATA_DOWN

                    new SymbolMargins (0, 0, 0.2f, 0.2f),                 // TEMPO_METRONOME_0
                    new SymbolMargins (0, 0, 0.2f, 0.2f),                 // TEMPO_METRONOME_1
                    new SymbolMargins (0, 0, 0.2f, 0.2f),                 // TEMPO_METRONOME_2
                    new SymbolMargins (0, 0, 0.2f, 0.2f),                 // TEMPO_METRONOME_3
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // TEMPO_QUARTER_EQUALS
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // TEMPO_8TH_EQUALS
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // TEMPO_EIGHTH_EQUALS

                    new SymbolMargins (0.05f, 0.05f, 0.05f, 0.05f),      // OCTAVE_UP_LINE1
                    new SymbolMargins (0.05f, 0.05f, 0.05f, 0.05f),      // OCTAVE_UP_LINE2
                    new SymbolMargins (0.05f, 0.05f, 0.05f, 0.05f),      // OCTAVE_DOWN_LINE1
                    new SymbolMargins (0.05f, 0.05f, 0.05f, 0.05f),      // OCTAVE_DOWN_LINE2
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // PEDAL_DOWN_1
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // PEDAL_UP_1
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // PEDAL_DOWN_2
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // PEDAL_UP_2

                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_PPP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_PP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_P
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_MP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_MF
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_F
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_FF
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_FFF
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_FP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_SF
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_SFZ
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_SFP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_SFPP
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_FZ
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_SFFZ
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_P_P
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_F_P
                    new SymbolMargins (0.1f, 0.1f, 0.1f, 0.1f),      // DYNAM_MARK_S_F_Z
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // DYNAM_MARK_RF

                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // GLISS_LINE
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // SLUR_END
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // SLUR_START
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // TIE_END
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // TIE_START
                    new SymbolMargins (0.1f, 0.1f, 0, 0),                 // OFFSET_NOTATION_1

                    new SymbolMargins (0.1f, 0.1f, 0, 0)                 // NOTE_FLAG_UP
             };

            // Same ordering as initialize, so index count here and the enum value at that position
            // line up with the three arrays above.
            Array values = Enum.GetValues(typeof(MusicSymbol));
            // Walks the enum positions and doubles as the index into the three arrays and as the
            // stored Id.
            int count = 0;
            // Yields exactly values.Length glyph characters, starting at code point 33 and
            // increasing by one per enum value. Each array must have at least that many entries,
            // or the indexing below throws IndexOutOfRangeException and the type initializer
            // fails.
            for (char symbolID = (char)33; symbolID < (char)(33 + values.Length); symbolID++)
            {
                // Bounding box is not passed here, so it stays at its default until initialize
                // measures the glyph.
                SymbolInfo symbol = new SymbolInfo(symbolID.ToString(), count, scaleFactors[count], centers[count], margins[count]);
                // Add throws if the same enum value appears twice, which cannot happen for values
                // taken from Enum.GetValues once each.
                symbolMapping.Add((MusicSymbol)values.GetValue(count), symbol);
                count++;
            }
        }

        #endregion

        #region InnerTypes

        /// <summary>
        /// Holds the information of a music symbol.
        /// </summary>
        public class SymbolInfo
        {
            /// <summary>
            /// Every parameter is optional, so new SymbolInfo("") yields the empty fallback used by
            /// getSymbolInfo; the bounding box is never set by the constructor.
            /// </summary>
            public SymbolInfo(string symbol = "", int id = 0, float scaleFactor = 0, PointF_2D center = new PointF_2D(), SymbolMargins margins = new SymbolMargins()) {
                Symbol = symbol;
                Id = id;
                this.scaleFactor = scaleFactor;
                this.center = center;
                this.margins = margins;
            }

            /// <summary>
            /// Each property reads and writes the lowercase public field below, so code may use
            /// either form and both see the same value.
            /// </summary>
            public float ScaleFactor { get => scaleFactor; set => scaleFactor = value; }
            public SizeF_2D BoundingBox { get => boundingBox; set => boundingBox = value; }
            public PointF_2D Center { get => center; set => center = value; }
            public SymbolMargins Margins { get => margins; set => margins = value; }
            /// <summary>
            /// Holds the glyph string from createSymbols; Symbol and Id have no property wrappers
            /// and are only exposed as fields.
            /// </summary>
            public string Symbol;
            public int Id;
            public float scaleFactor;
            public SizeF_2D boundingBox;
            public PointF_2D center;
            public SymbolMargins margins;

        }

        /// <summary>
        /// Describes the extra margins of a MusicSymbol. These values are independent from the scale factor.
        /// Positive values puts the padding (blank space) around the object and stretches the notation area.
        /// Negative values have the opposite effect. The symbol is going to overlap the notation area.
        /// The negative values affect also the PSI because that zooms into the object.
        /// </summary>
        public struct SymbolMargins
        {
            /// <summary>
            /// Top and bottom default to 0, which makes fillPsi's vertical margin borders equal the
            /// plain borders.
            /// </summary>
            public SymbolMargins(float left, float right, float top = 0, float bottom = 0)
            {
                Left = left;
                Right = right;
                Top = top;
                Bottom = bottom;
            }

            /// <summary>
            /// Values are fractions of the box size, not absolute lengths; a negative value pulls
            /// the margin border inside the glyph.
            /// </summary>
            public float Left;
            public float Right;
            public float Bottom;
            public float Top;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Created once when the class is first used, which runs the constructor and createSymbols;
        /// if the array lengths do not cover the enum, that failure surfaces as a
        /// TypeInitializationException on first access.
        /// </summary>
        protected static FontInfo info = new FontInfo();

        #endregion
    }
}
