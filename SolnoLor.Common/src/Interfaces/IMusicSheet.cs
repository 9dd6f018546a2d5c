#region using directives

using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Interfaces;

#endregion

namespace SolnoLor.Common.Interfaces
{
    /// <summary>
    /// A loaded score together with its metadata, instruments and user parameters.
    /// </summary>
    public interface IMusicSheet : IDisposable
    {
        /// <summary>
        /// Path to the music sheet
        /// </summary>
        string Path { get; set; }

        /// <summary>
        /// Score title.
        /// </summary>
        string TitleString { get; }

        /// <summary>
        /// Subtitle
        /// </summary>
        string SubtitleString { get; }

        /// <summary>
        /// Composer
        /// </summary>
        string ComposerString { get; }
        
        /// <summary>
        /// Lyricist
        /// </summary>
        string LyricistString { get; }

        /// <summary>
        /// list of all intruments in the score.
        /// </summary>
        List<IInstrument> IInstruments { get; }

        /// <summary>
        /// width of one page of the score.
        /// </summary>
        float PageWidth { get; set; }

        /// <summary>
        /// start of marked area in musicSheet.
        /// </summary>
        Fraction SelectionStart { get; set; }

        /// <summary>
        /// end of marked area in musicSheet.
        /// </summary>
        Fraction SelectionEnd { get; set; }

        /// <summary>
        /// The current position in the score with repetitions written out in full.
        /// </summary>
        Fraction CurrentEnrolledPosition { get; set; }

        /// <summary>
        /// returns the (decimal) musical transpose of the score.
        /// </summary>
        int Transpose { get; }

        int FirstMeasureNumber { get; }

        int LastMeasureNumber { get; }

        /// <summary>
        /// Converts a zero-based measure index into the printed measure number, which may start at
        /// a value other than 1.
        /// </summary>
        int GetMeasureNumber(int measureIndex);
        
        int MeasuresCount { get; }

        /// <summary>
        /// indicates if the user wants erroneous measures to be drawn or not
        /// </summary>
        bool DrawErroneousMeasures { get; set; }

        /// <summary>
        /// Lets callers tell a sheet's first opening apart from later ones.
        /// </summary>
        bool HasBeenOpenedForTheFirstTime { get; }

        /// <summary>
        /// UserStartTempoInBPM is the tempo the user chose; DefaultStartTempoInBpm is the tempo the
        /// sheet starts with.
        /// </summary>
        float UserStartTempoInBPM { get; }

        float DefaultStartTempoInBpm { get; }

        LibrarySheet LibrarySheet { get; set; }

        /// <summary>
        /// Error messages keyed by an integer.
        /// </summary>
        Dictionary<int, List<string>> Errors { get; }

        List<IRepetition> IRepetitions { get; }


        // Events
        #region Events

        MusicSheetParameterChangedDelegate MusicSheetParameterChanged { get; set; }

        /// <summary>
        /// The id used with IMusicLibraryOrchestra.getMusicSheetByIdString.
        /// </summary>
        string IdString { get; set; }

        #endregion Events


        // Methods
        #region Methods

        void initializeStartTempoInBPM(float startTempo);

        /// <summary>
        /// The start tempo taken from the sheet's tempo expressions.
        /// </summary>
        float getExpressionsStartTempoInBPM();

        void setMusicSheetParameter(Enums.MusicSheetParameters parameter, object value);

        #endregion Methods
    }
}
