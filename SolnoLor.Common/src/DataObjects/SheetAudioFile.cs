/*
 * Owns one AudioToSheetMapping, which relates audio positions to sheet positions. One of two
 * constructors creates it: either from ready entries or from just the sheet end. It is exposed as
 * a public field that callers may replace.
 */
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.DataObjects {
    public class SheetAudioFile {
        // mapping between audio timestamps (position in seconds of the audio) and sheet timestamps (position in seconds) inbetween the audio
        public AudioToSheetMapping AudioToSheetMapper;


        /// <summary>
        /// Initializes a new instance of the <see cref="SheetAudioFile"/> class whereby the audio to sheet mapper is initialized with validation.
        /// </summary>
        /// <param name="mappingEntries">Mapping entries.</param>
        public SheetAudioFile(List<Tuple<Fraction, float>> mappingEntries) {
            // Each entry pairs a sheet Fraction with a float, and the list is passed unchanged to
            // AudioToSheetMapping.
            this.AudioToSheetMapper = new AudioToSheetMapping(mappingEntries);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SheetAudioFile"/> class without a produced mapping but with some initial information (e.g. for live recording).
        /// </summary>
        /// <param name="sheetEndTimestamp">Sheet end timestamp.</param>
        /// <param name="sheetEndSeconds">Sheet end seconds.</param>
        public SheetAudioFile(Fraction sheetEndTimestamp, float sheetEndSeconds) {
            this.AudioToSheetMapper = new AudioToSheetMapping(sheetEndTimestamp, sheetEndSeconds);
        }
    }
}
