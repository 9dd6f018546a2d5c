/*
 * Orders library sheets for sorting, using CompareMode to pick the key. The composer and title
 * modes compare one field and fall back to the other on a tie. The date mode swaps the operands so
 * the most recently opened sheet comes first.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;

namespace SolnoLor.MusicalScore.Library
{
    public class MusicSheetParameterObjectComparer : IComparer<LibrarySheet>
    {
        #region Constructors

        /// <summary>
        /// CompareMode keeps its default, the first member ComposerAscending.
        /// </summary>
        public MusicSheetParameterObjectComparer()
        {
        }

        public MusicSheetParameterObjectComparer(CompareByEnum compareMode)
        {
            this.CompareMode = compareMode;
        }

        #endregion

        #region Types

        public enum CompareByEnum 
        { 
            ComposerAscending, 
            TitleAscending,
            LastOpenedDateDescending
        }

        #endregion

        #region Properties

        public CompareByEnum CompareMode { get; set; }

        #endregion

        #region Methods

        public int Compare(LibrarySheet x, LibrarySheet y)
        {
            switch (this.CompareMode)
            {
                case CompareByEnum.ComposerAscending:
                    int result = this.compareStrings(x.Composer, y.Composer);
                    // Example: two sheets by the same composer give 0 here, so their titles decide
                    // the order.
                    return result == 0 ? this.compareStrings(x.Title, y.Title) : result;
                case CompareByEnum.TitleAscending:
                    result = this.compareStrings(x.Title, y.Title);
                    return result == 0 ? this.compareStrings(x.Composer, y.Composer) : result;
                case CompareByEnum.LastOpenedDateDescending:
                    // Passing y before x reverses the usual ascending date order.
                    return y.LastOpened.CompareTo(x.LastOpened);
                default:
                    // Reached only when CompareMode holds a value outside the named members.
                    return 1;

            }
        }

        private int compareStrings(string x, string y)
        {
            // Culture-sensitive string comparison; x must not be null, since CompareTo is called
            // on it.
            return x.CompareTo(y);
        }

        #endregion
    }
}
