using SolnoLor.Common.Interfaces;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Logging;
using SolnoLor.MusicalScore.MusicParts;
using SolnoLor.MusicalScore.VoiceData;
using SolnoLor.MusicalScore.VoiceData.Expressions;
using SolnoLor.Common.Enums;
using SolnoLor.MusicalScore.Graphical;
using System;
using SolnoLor.MusicalScore.MusicSource;
using System.Collections.Generic;
using SolnoLor.MusicalScore.VoiceData.HelperObjects;
using SolnoLor.RenderingCommon;
using System.Reflection;
using SolnoLor.Common.Exceptions;

namespace SolnoLor.MusicalScore
{
    /// <summary>
    /// A class representing a full musical score.
    /// </summary>
    public class MusicSheet : AbstractMusicSheet, SolnoLor.Common.Interfaces.ISettableMusicSheet, SolnoLor.Common.Interfaces.IMusicSheet, IDisposable, IComparable<MusicSheet>
    {
        /// <summary>
        /// Used as the title text when a score has no title of its own.
        /// </summary>
        public static string DefaultTitle = "[kein Titel]";
        public static float DefaultPageWidth = 120f;
        
        /// <summary>
        /// Each property list below is created once here and, where only a getter exists, cannot be
        /// replaced, so callers clear or fill these lists rather than assign new ones.
        /// </summary>
        public List<AppendedMusicSheet> AppendedSheets { get; set; } = new List<AppendedMusicSheet>();
        public List<Repetition> Repetitions { get; set; } = new List<Repetition>();
        /// <summary>
        /// This is a list of lists to have a list of all DynamicExpressions for staff 1, staff 2, etc.
        /// This is designed for performance optimization in PlacementCalculation.placeAllExpressions() because we need
        /// to have access to the waypoints of each staff fraction by fraction. Looping through the whole iterator each time
        /// would be too bad performance wise.
        /// </summary>
        public List<List<DynamicsContainer>> DynListStaves { get; } = new List<List<DynamicsContainer>>();
        /// <summary>
        /// Kept sorted by timestamp; getExpressionsStartTempoInBPM reads element 0 as the first
        /// tempo of the piece.
        /// </summary>
        public List<MultiTempoExpression> TimestampSortedTempoExpressionsList { get; } = new List<MultiTempoExpression>();
        public List<DynamicsContainer> TimestampSortedDynamicExpressionsList { get; } = new List<DynamicsContainer>();
        public List<InstrumentalGroup> InstrumentalGroups { get; } = new List<InstrumentalGroup>();
        public List<Instrument> Instruments { get; } = new List<Instrument>();
        public bool DrawErroneousMeasures { get; set; } = false;

        public bool HasBeenOpenedForTheFirstTime { get; set; } = false;
        
        //default is c (C4 is 60)
        public int OriginalMidiKey { get; set; } = 60;

        /// <summary>
        /// in mm; -1 for unknown.
        /// </summary>
        public float PageWidth { get; set; } = -1;
        
        /// <summary>
        /// Filled by fillStaffList in instrument order, so a staff's position here equals its
        /// IdInMusicSheet.
        /// </summary>
        public List<Staff> Staves { get; } = new List<Staff>();
        public MusicSheetErrors SheetErrors { get; } = new MusicSheetErrors();

        /// <summary>
        /// this is set to a new (Mxl)MusicPartManager in reader.readMusicScore - so this should it never be null
        /// (except in some unit tests).
        /// </summary>
        public virtual MusicPartManager MusicPartManager { get; set; } = null;

        public int Transpose { get; set; } = 0;
        
        public string IdString { get; set; } = "kjgdfuilhsdaöoihfsvjh";

        /// <summary>
        /// Rules are taken from the shared EngravingRules; a failure there is logged and
        /// construction continues with Rules left unset. The playback setting starts at 4/4 and 100
        /// BPM, matching UserStartTempoInBPM.
        /// </summary>
        public MusicSheet()
        {
            try
            {
                this.Rules = EngravingRules.Rules;

            }
            catch (Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.ERROR, methodBase.DeclaringType.Name + ": " + methodBase.Name, e);
            }
            this.SheetPlaybackSetting = this.SheetPlaybackSetting = new PlaybackSettings(new Fraction(4, 4, 0, false), 100f);
            this.UserStartTempoInBPM = 100f;

            // Replaced by the score reader with its own manager; this default keeps the property
            // non-null for sheets built in code.
            this.MusicPartManager = new MusicPartManager(this);
        }

        public ISolnoLorInterface SolnoLorInterface { get; set; }
        /// <summary>
        /// set in SolnoLor.loadMusicSheetFile(), this should never be null; in tests it can be.
        /// </summary>
        public IInstrument SampleInstrument { get; set; }

        public PlaybackSettings SheetPlaybackSetting { get; set; }

        /// <summary>
        /// should only set from ...ScoreReader the actually used metronome resp. playback tempo,
        /// which can be a changed value from the Xml file that is the musicsheet input;
        /// </summary>
        /// <param name="startTempo"></param>
        public void initializeStartTempoInBPM(float startTempo)
        {
            SheetPlaybackSetting.BeatsPerMinute = startTempo;
            this.UserStartTempoInBPM = startTempo;
        }

        /// <summary>
        /// MscIntegrationTest needs it for the check of the implementation of the <line-width>
        /// as some kind of online "measurement"
        /// </summary>
        public float UserStartTempoInBPM { get; set; }
        

        //default tempo for DSR playback
        private float defaultStartTempoInBpm = 0f;
        /// <summary>
        /// Setting this also overwrites the playback and user start tempo through
        /// initializeStartTempoInBPM.
        /// </summary>
        public float DefaultStartTempoInBpm
        {
            get
            {
                return defaultStartTempoInBpm;
            }
            set
            {
                defaultStartTempoInBpm = value;
                this.initializeStartTempoInBPM(value);
            }
        }

        /// <summary>
        /// The four string properties below return an empty string rather than null when the label
        /// is missing.
        /// </summary>
        public string TitleString
        {
            get
            {
                if (this.Title != null)
                    return this.Title.Text;
                return string.Empty;
            }
        }

        public string SubtitleString
        {
            get
            {
                if (this.Subtitle != null)
                    return this.Subtitle.Text;
                return string.Empty;
            }
        }

        public string ComposerString
        {
            get
            {
                if (this.Composer != null)
                    return this.Composer.Text;
                return string.Empty;
            }
        }

        public string LyricistString
        {
            get
            {
                if (this.Lyricist != null)
                    return this.Lyricist.Text;
                return string.Empty;
            }
        }

        public Label Title { get; set; }
        public Label Subtitle { get; set; }
        public Label Composer { get; set; }
        public Label Lyricist { get; set; }

        public EngravingRules Rules { get; set; }

        private List<Language> languages = new List<Language>();

        /// <summary>
        /// a bit odd that this can be set to null
        /// </summary>
        public Fraction SelectionStart
        {
            get
            {
                return this.selectionStart;
            }
            // Every new selection start also moves the enrolled position to a copy of it, so later
            // changes to that position do not alter the selection start itself.
            set
            {
                this.selectionStart = value;
                currentEnrolledPosition = Fraction.createFromFraction(this.selectionStart);
            }
        }
        public Fraction SelectionEnd { get; set; }

        private Fraction selectionStart;
        private Fraction currentEnrolledPosition = new Fraction(0, 1, 0, true);

        private LibrarySheet librarySheet = null;
        /// <summary>
        /// Setting this replaces Title and Composer with centred labels built from the library
        /// sheet; a null value throws when its Title is read.
        /// </summary>
        public LibrarySheet LibrarySheet
        {
            get
            {
                return librarySheet;
            }
            set
            {
                librarySheet = value;

                Title = new Label(librarySheet.Title, TextAlignment.CENTER, SolnoLor.Common.Enums.Fonts.Fonts_Petaluma);
                Composer = new Label(librarySheet.Composer, TextAlignment.CENTER, SolnoLor.Common.Enums.Fonts.Fonts_Petaluma);
            }
        }
        
        /// <summary>
        /// MeasureListIndex is the measure's position in SourceMeasures, so measures must be added
        /// in order and only through this method.
        /// </summary>
        public void addMeasure(SourceMeasure measure)
        {
            this.SourceMeasures.Add(measure);
            measure.MeasureListIndex = this.SourceMeasures.Count - 1;
        }

        /// <summary>
        /// This function goes through all available instruments and checks if they have any voice. If not, it assigns dummy silent entries. This is necessary
        /// for compatibility with the GraphicalSheet class that expects all instruments to have at least one voice.
        /// </summary>
        public void checkForInstrumentWithNoVoice()
        {
            for (int i = 0, len = this.Instruments.Count; i < len; i++)
            {
                Instrument instrument = this.Instruments[i];
                if (instrument.Voices.Count == 0)
                {
                    Voice voice = new Voice(instrument, 1);
                    instrument.Voices.Add(voice);
                }   
            }
        }
        /// <summary>
        /// Returns the staff with the given index in the music sheet, or null if there is none.
        /// May only be called after all instruments are set.
        /// </summary>
        /// <param name="staffIndexInMusicSheet"></param>
        /// <returns></returns>
        public Staff getStaffFromIndex(int staffIndexInMusicSheet)
        {
            if (this.Staves.Count > staffIndexInMusicSheet)
                return this.Staves[staffIndexInMusicSheet];
            return null;
        }

        /// <summary>
        /// Method getting the index from the staff. May only be called after .fillStaffList() has been called.
        /// </summary>
        /// <param name="staff">Staff for which index should be retrieved. </param>
        /// <returns></returns>
        public int getIndexFromStaff(Staff staff)
        {
            return staff.IdInMusicSheet;
        }

        /// <summary>
        /// filling staff list. In addition, this updates the ID in the MusicSheet for all staves.
        /// </summary>
        public void fillStaffList()
        {
            int i = 0;
            for (int j = 0, len = this.Instruments.Count; j < len; j++)
            {
                Instrument instrument = this.Instruments[j];
                for (int k = 0, len2 = instrument.Staves.Count; k < len2; k++)
                {
                    Staff staff = instrument.Staves[k];
                    staff.IdInMusicSheet = i;
                    this.Staves.Add(staff);
                    i++;
                }   
            }
        }

        /// <summary>
        /// counts up the count of all Instrument Staves
        /// </summary>
        /// <returns></returns>
        public int getCompleteNumberOfStaves()
        {
            int number = 0;
            for (int instrumentIndex = 0, len = this.Instruments.Count; instrumentIndex < len; instrumentIndex++)
            {
                Instrument instrument = this.Instruments[instrumentIndex];
                number += instrument.Staves.Count;
            }
            return number;
        }
        
        /// <summary>
        /// only used in unit tests.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public List<SourceMeasure> getListOfMeasuresFromIndeces(int start, int end)
        {
            List<SourceMeasure> sourceMeasures = new List<SourceMeasure>();
            for (int index = start; index <= end; index++)
            {
                sourceMeasures.Add(this.SourceMeasures[index]);
            }
            return sourceMeasures;
        }
        
        /// <summary>
        /// Gets the next measure. If the measure that's requested is the last of the sheet, this function returns the same measure (because there are no ore next measures)
        /// </summary>
        /// <param name="measure">The measure that's before the one that's asked for</param>
        /// <returns>The next measure to the one given as param. If the asked measures is the last of the sheet, the same measure is returned. </returns>
        public SourceMeasure getNextSourceMeasure(SourceMeasure measure)
        {
            // The last measure maps to itself, so a caller that steps forward until no new measure
            // comes back stops at the end.
            int index = this.SourceMeasures.IndexOf(measure);
            if (index == this.SourceMeasures.Count - 1)
                return measure;
            //return last measure in case the last measure is the one that's asked

            return this.SourceMeasures[index + 1];
        }

        /// <summary>
        /// Throws when the sheet has no measures.
        /// </summary>
        public SourceMeasure getFirstSourceMeasure()
        {
            return this.SourceMeasures[0];
        }
        
        public SourceMeasure getLastSourceMeasure()
        {
            // The null-conditional only covers a null list; an empty list still throws for index
            // -1.
            return this.SourceMeasures?[this.SourceMeasures.Count - 1];
        }

        /// <summary>
        /// Goes through the complete piece and sets the state of all notes to normal. This is e.g. needed before finishing note playback when notes are still colored
        /// in red because the will be no indicator update.
        /// </summary>
        public void resetAllNoteStates()
        {
            MusicPartManagerIterator iterator = this.MusicPartManager.getIterator(new Fraction(0, 1, 0, true), false);
            Fraction start = Fraction.createFromFraction(iterator.CurrentSourceTimestamp);
            int startMeasureIndex = iterator.CurrentMeasureIndex;
            while (!iterator.EndReached && iterator.CurrentVoiceEntries != null)
            {
                for (int i = 0, len = iterator.CurrentVoiceEntries.Count; i < len; i++)
                {
                    VoiceEntry v = iterator.CurrentVoiceEntries[i];
                    foreach (Note n in v.Notes)
                    {
                        n.State = global::MusicalScore.Enums.NoteState.Normal;
                    }
                }
                iterator.moveToNext(false);
                //break in case if there was no movement in the iterator (can happen in the last voice entry)
                if (iterator.CurrentSourceTimestamp == start && iterator.CurrentMeasureIndex == startMeasureIndex)
                    return;
                start = Fraction.createFromFraction(iterator.CurrentSourceTimestamp);
                startMeasureIndex = iterator.CurrentMeasureIndex;
            }
        }
        
        /// <summary>
        /// return the index of an instrument in the list of all instruments of a music sheet; used in getGlobalStaffIndexOfFirstStaff
        /// </summary>
        /// <param name="instrument"></param>
        /// <returns></returns>
        public int getMusicSheetInstrumentIndex(Instrument instrument)
        {
            return this.Instruments.IndexOf(instrument);
        }

        /// <summary>
        /// Sums the staff counts of all instruments before this one; with 2, 3 and 1 staves, the
        /// third instrument starts at global index 5. An instrument not in the list gives index -1
        /// and so 0.
        /// </summary>
        public int getGlobalStaffIndexOfFirstStaff(Instrument instrument)
        {
            // so it get the Index of an instrument in the list of all instruments of a music sheet
            int instrumentIndex = this.getMusicSheetInstrumentIndex(instrument);
            int staffIndex = 0;
            for (int i = 0; i < instrumentIndex; i++)
            {
                staffIndex += this.Instruments[i].Staves.Count;
            }
            return staffIndex;
        }

        /// <summary>
        /// sets a new UserNumbersOfRepetition in a Repetition identified by its index;
        /// was needed as a workaround for some special usages in SolnoLorPage in xamarin.
        ///
        /// some difficulties may be for the user here: Repetition.UserNumberOfRepetitions is no simple int property;
        /// it just defaults to int.MaxValue when not explicitly set by the user.
        /// During processing this is then set to the number of repetitions suggested by the software.
        /// Whereas only in the latter case applyRepetitions induces further actions;
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        public void setRepetitionNewUserNumberOfRepetitions(int index, int value)
        {
            int currentIndex = 0;
            for (int i = 0; i < Repetitions.Count; i++)
            {
                if ((Repetitions[i] != null))
                {
                    if (index == currentIndex)
                    {
                        Repetitions[i].UserNumberOfRepetitions = value;
                        return;
                    }
                    currentIndex++;
                }
            }
        }

        /// <summary>
        /// get a Repetition with a certain index
        /// used in setRepetitionNewUserNumberOfRepetitions, SolnoLorPage.convertRepetitionToInterface,
        /// and SolnoLorPage.setRepetitionNumberOfRepetitions
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Repetition getRepetitionByIndex(int index)
        {
            int currentIndex = 0;
            for (int i = 0; i < Repetitions.Count; i++)
            {
                if ((Repetitions[i] != null))
                {
                    if (index == currentIndex)
                    {
                        return Repetitions[i];
                    }
                    currentIndex++;
                }
            }
            return null;
        }

        /// <summary>
        /// Orders sheets by title text with the culture-aware string comparison; both sheets need a
        /// Title.
        /// </summary>
        public int CompareTo(MusicSheet other)
        {
            return this.Title.Text.CompareTo(other.Title.Text);
        }
        #region Wrapper Stuff

        /// <summary>
        /// All instruments of this sheet, followed by the sample instrument if one is set.
        /// </summary>
        public List<IInstrument> IInstruments
        {
            get
            {
                List<IInstrument> output = new List<IInstrument>();
                for (int i = 0, len = this.Instruments.Count; i < len; i++)
                {
                    Instrument instrument = this.Instruments[i];
                    output.Add(instrument);
                }

                if (this.SampleInstrument != null)
                    output.Add(this.SampleInstrument);

                return output;
            }
        }
        /// <summary>
        /// shouldn't render it (needed for the sampler)
        /// </summary>
        public List<ISettableInstrument> IInitializableInstruments
        {
            get
            {
                List<ISettableInstrument> output = new List<ISettableInstrument>();
                for (int i = 0, len = this.Instruments.Count; i < len; i++)
                {
                    Instrument instrument = this.Instruments[i];
                    output.Add(instrument);
                }
                return output;
            }
        }

        /// <summary>
        /// Keeps only entries that are Repetition; on any exception it logs at debug level and
        /// returns null instead of a list.
        /// </summary>
        public List<IRepetition> IRepetitions
        {
            get
            {
                try
                {
                    List<IRepetition> output = new List<IRepetition>();
                    for (int i = 0, len = this.Repetitions.Count; i < len; i++)
                    {
                        PartListEntry repetition = this.Repetitions[i];
                        if (repetition is Repetition)
                        {
                            IRepetition iRepetition = (IRepetition)(Repetition)repetition;
                            output.Add(iRepetition);
                        }
                    }
                    return output;
                }
                catch (Exception e)
                {
                    MethodBase methodBase = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.DEBUG, methodBase.DeclaringType.Name + ": " + methodBase.Name, e);
                    return null;
                }
            }
        }

        /// <summary>
        /// Start tempo taken from the first tempo expression of the sheet;
        /// falls back to UserStartTempoInBPM if there is none.
        /// </summary>
        /// <returns></returns>
        public float getExpressionsStartTempoInBPM()
        {
            if (this.TimestampSortedTempoExpressionsList.Count > 0)
            {
                MultiTempoExpression multiTempoExpression = this.TimestampSortedTempoExpressionsList[0];
                if (multiTempoExpression.InstantaniousTempo != null)
                {
                    //Madrigals example
                    return multiTempoExpression.InstantaniousTempo.QuarterBpm;
                }
                else if (multiTempoExpression.ContinuousTempo != null)
                {
                    //Grainger_Irish tunes1 example
                    return multiTempoExpression.ContinuousTempo.StartTempo;
                }
            }
            return this.UserStartTempoInBPM;
        }

        public Dictionary<int, List<string>> Errors
        {
            get
            {
                try
                {
                    return this.SheetErrors.MeasureErrors;
                }
                catch (Exception e)
                {
                    MethodBase methodBase = MethodBase.GetCurrentMethod();
                    Logger.DefaultLogger.logError(LogLevel.DEBUG, methodBase.DeclaringType.Name + ": " + methodBase.Name, e);
                    return null;
                }
            }
        }
        #endregion
        #region Music Sheet Params

        public int FirstMeasureNumber
        {
            get
            {
                // With no measures, getFirstSourceMeasure throws before the fallback to 0 is
                // reached.
                return this.getFirstSourceMeasure()?.MeasureNumber ?? 0;
            }
        }


        public int LastMeasureNumber
        {
            get
            {
                return this.getLastSourceMeasure()?.MeasureNumber ?? 0;
            }
        }

        public int GetMeasureNumber(int measureIndex)
        {
            // An index outside the list throws; 0 is only returned when the list itself is null.
            return this.SourceMeasures?[measureIndex].MeasureNumber ?? 0;
        }
        
        public int MeasuresCount
        {
            get
            {
                return this.SourceMeasures.Count;
            }
        }

        public Fraction CurrentEnrolledPosition
        {
            get
            {
                return this.currentEnrolledPosition;
            }
            // Stores a copy, so changes the caller makes to the passed fraction later do not move
            // this position.
            set { this.currentEnrolledPosition = Fraction.createFromFraction(value); }
        }

        /// <summary>
        /// With an interface attached, the request is passed on and no local state or event changes
        /// here. Without it, only transpose and playback tempo are stored; the value must then be
        /// the exact boxed type (int or float) or the cast throws.
        /// </summary>
        public void setMusicSheetParameter(MusicSheetParameters parameter, object value)
        {
            if (this.SolnoLorInterface != null)
                this.SolnoLorInterface.requestMusicSheetParameter(parameter, value);
            else
            {
                // The old value defaults to 0 for parameters not handled here; for the metronome
                // it is set to the new value.
                object oldValue = 0;
                if (parameter == MusicSheetParameters.TRANSPOSE)
                {
                    oldValue = this.Transpose;
                    this.Transpose = (int)value;
                }
                if (parameter == MusicSheetParameters.PLAYBACK_TEMPO)
                {
                    oldValue = this.UserStartTempoInBPM;
                    this.UserStartTempoInBPM = (float)value;
                }
                if (parameter == MusicSheetParameters.METRONOME_ENABLED)
                {
                    oldValue = value;
                }

                if (this.MusicSheetParameterChanged != null)
                {
                    // The sender is always passed as null.
                    this.MusicSheetParameterChanged(null, parameter, value, oldValue);
                }
            }
        }

        public MusicSheetParameterChangedDelegate MusicSheetParameterChanged { get; set; }
        #endregion
        public string FullNameString
        {
            get
            {
                return this.ComposerString + " " + this.TitleString;
            }
        }

        /// <summary>
        /// Clears the change handler first so no event fires while instruments are disposed; the
        /// sample instrument is disposed too, because IInstruments includes it.
        /// </summary>
        public void Dispose()
        {
            this.MusicSheetParameterChanged = null;
            for (int i = 0, len = this.IInstruments.Count; i < len; i++)
            {
                IInstrument instrument = this.IInstruments[i];
                instrument.Dispose();
            }
        }

        /// <summary>
        /// Note with comment workaround at startPlaybackAndAnimation
        /// </summary>
        /// <returns></returns>
        public Fraction getEnrolledSelectionStartTimeStampWorkaround()
        {
            // Builds a new iterator positioned at the selection start and returns a copy of its
            // unrolled timestamp.
            MusicPartManagerIterator iterator = this.MusicPartManager.getIterator(this.SelectionStart, true);
            return Fraction.createFromFraction(iterator.CurrentUnrolledTimestamp);
        }

        /// <summary>
        /// End of the last measure, e.g. a measure starting at 12/4 with length 4/4 ends at 16/4.
        /// Throws for a sheet with no measures.
        /// </summary>
        public Fraction SheetEndTimestamp
        {
            get
            {
                SourceMeasure lastSrcMeasure = this.getLastSourceMeasure();
                return Fraction.plus(lastSrcMeasure.AbsoluteTimestamp, lastSrcMeasure.Duration);

            }
        }

        /// <summary>
        /// First looks for an exact match with an entry timestamp; only when none matches does it
        /// fall back to the measure whose range contains the timestamp.
        /// </summary>
        public SourceMeasure getSourceMeasureFromTimeStamp(Fraction timeStamp)
        {
            for (int i = 0, len = this.SourceMeasures.Count; i < len; i++)
            {
                SourceMeasure sourceMeasure = this.SourceMeasures[i];
                for (int j = 0, len2 = sourceMeasure.VerticalSourceStaffEntryContainers.Count; j < len2; j++)
                {
                    VerticalSourceStaffEntryContainer verticalSourceStaffEntryContainer = sourceMeasure.VerticalSourceStaffEntryContainers[j];
                    if (timeStamp == verticalSourceStaffEntryContainer.getAbsoluteTimestamp())
                    {
                        return sourceMeasure;
                    }
                }
            }
            return this.findSourceMeasureFromTimeStamp(timeStamp);
        }

        /// <summary>
        /// Returns the source measure whose time range contains the given timestamp, or null.
        /// </summary>
        /// <param name="timeStamp"></param>
        /// <returns></returns>
        public SourceMeasure findSourceMeasureFromTimeStamp(Fraction timeStamp)
        {
            for (int i = 0, len = this.SourceMeasures.Count; i < len; i++)
            {
                SourceMeasure srcMeasure = this.SourceMeasures[i];
                // The range includes the start and excludes the end, so a timestamp on a bar line
                // belongs to the following measure.
                if (timeStamp >= srcMeasure.AbsoluteTimestamp && timeStamp < Fraction.plus(srcMeasure.AbsoluteTimestamp, srcMeasure.Duration))
                {
                    return srcMeasure;
                }
            }
            return null;
        }
        
        /// <summary>
        /// An instrument counts as visible only when it has voices and its first voice is visible;
        /// the other voices are not checked.
        /// </summary>
        public List<Instrument> getVisibleInstruments()
        {
            List<Instrument> visibleInstruments = new List<Instrument>();
            for (int i = 0, len = this.Instruments.Count; i < len; i++)
            {
                Instrument instrument = this.Instruments[i];
                if ((instrument.Voices.Count > 0) && instrument.Voices[0].Visible)
                {
                    visibleInstruments.Add(instrument);
                }
            }
            return visibleInstruments;
        }
    }
}
