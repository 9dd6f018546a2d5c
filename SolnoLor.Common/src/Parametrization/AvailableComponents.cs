/*
 * Holds global feature switches and a sheet limit as mutable static fields that other code reads
 * directly. enablePreset records the chosen edition and overwrites the flags that edition's case
 * names. Until it is called, every flag except FEEDBACK_AVAILABLE is false and MAX_NUM_SHEETS is
 * 0, although CurrentPreset already reports SolnoLorLite.
 */
namespace SolnoLor.Common.Parametrization
{
    public static class AvailableComponents
    {
        public static bool MIDI_MODE_AVAILABLE = false;

        public static bool PLAYBACK_INSTRUMENTS_AVAILABLE = false;

        public static bool FOLLOW_MODE_AVAILABLE = false;

        public static bool TRANSPOSING_AVAILABLE = false;

        public static bool INSTRUMENT_VOLUME_CONTROL_AVAILABLE = false;

        public static bool SPEED_TRAINER_AVAILABLE = false;       

        public static bool CLEFCHOOSER_AVAILABLE = false;

        /// <summary>
        /// Highest number of sheets allowed: 3 under SolnoLorLite and int.MaxValue under every
        /// other preset, so those editions have no practical limit.
        /// </summary>
        public static int MAX_NUM_SHEETS = 0;

        public static bool MARK_AREAS_AND_COMMENTS_AVAILABLE = false;

        public static bool LEAD_SHEET_AVAILABLE = false;

        public static bool EDIT_MODE_AVAILABLE = false;

        /// <summary>
        /// No preset assigns this flag, so it stays true unless code sets it directly.
        /// </summary>
        public static bool FEEDBACK_AVAILABLE = true;

        public static bool JOURNAL_ALL_PERIODS_AVAILABLE = false;

        public static bool TUNING_SETTING_CHANGABLE = false;

        public enum AvailableComponentsPreset
        {
            SolnoLorLite,
            SolnoLorLitePlus,
            SolnoLorPro,
            SolnoLorEducation,
            PracticeBirdFree,
            PracticeBird
        }

        private static AvailableComponentsPreset currentPreset = AvailableComponentsPreset.SolnoLorLite;

        public static AvailableComponentsPreset CurrentPreset
        {
            get
            {
                return currentPreset;
            }
        }

        /// <summary>
        /// Each case assigns only the flags it names, and any flag left out keeps its current value
        /// from the static initializer or an earlier preset. For example, switching from
        /// SolnoLorLitePlus to SolnoLorLite leaves SPEED_TRAINER_AVAILABLE and
        /// CLEFCHOOSER_AVAILABLE true, while enabling SolnoLorLite first leaves them false. An enum
        /// value without a case changes only CurrentPreset.
        /// </summary>
        public static void enablePreset(AvailableComponentsPreset preset)
        {
            currentPreset = preset;
            switch (preset)
            {
                case AvailableComponentsPreset.SolnoLorLite:
                    {
                        // Lite edition: MIDI, follow and edit modes are on and three sheets is the
                        // limit. Instruments, transposing, volume control, the full journal and
                        // tuning changes are off, and the speed trainer and clef chooser keep
                        // their earlier values.
                        MIDI_MODE_AVAILABLE = true;
                        PLAYBACK_INSTRUMENTS_AVAILABLE = false;
                        FOLLOW_MODE_AVAILABLE = true;
                        TRANSPOSING_AVAILABLE = false;
                        INSTRUMENT_VOLUME_CONTROL_AVAILABLE = false;
                        MAX_NUM_SHEETS = 3;
                        EDIT_MODE_AVAILABLE = true;
                        JOURNAL_ALL_PERIODS_AVAILABLE = false;
                        TUNING_SETTING_CHANGABLE = false;
                        break;
                    }
                case AvailableComponentsPreset.SolnoLorLitePlus:
                    {
                        // Turns on every flag it assigns; mark areas and comments, lead sheets and
                        // feedback are not assigned.
                        MIDI_MODE_AVAILABLE = true;
                        PLAYBACK_INSTRUMENTS_AVAILABLE = true;
                        FOLLOW_MODE_AVAILABLE = true;
                        TRANSPOSING_AVAILABLE = true;
                        INSTRUMENT_VOLUME_CONTROL_AVAILABLE = true;
                        SPEED_TRAINER_AVAILABLE = true;
                        CLEFCHOOSER_AVAILABLE = true;
                        MAX_NUM_SHEETS = int.MaxValue;
                        EDIT_MODE_AVAILABLE = true;
                        JOURNAL_ALL_PERIODS_AVAILABLE = true;
                        TUNING_SETTING_CHANGABLE = true;
                        break;
                    }
                case AvailableComponentsPreset.SolnoLorPro:
                    {
                        // Same as SolnoLorLitePlus, except that EDIT_MODE_AVAILABLE is not
                        // assigned and keeps its earlier value.
                        MIDI_MODE_AVAILABLE = true;
                        PLAYBACK_INSTRUMENTS_AVAILABLE = true;
                        FOLLOW_MODE_AVAILABLE = true;
                        TRANSPOSING_AVAILABLE = true;
                        INSTRUMENT_VOLUME_CONTROL_AVAILABLE = true;
                        SPEED_TRAINER_AVAILABLE = true;
                        CLEFCHOOSER_AVAILABLE = true;
                        MAX_NUM_SHEETS = int.MaxValue;
                        JOURNAL_ALL_PERIODS_AVAILABLE = true;
                        TUNING_SETTING_CHANGABLE = true;
                        break;
                    }
                case AvailableComponentsPreset.SolnoLorEducation:
                    {
                        // The only preset that turns on mark areas and comments and lead sheets.
                        MIDI_MODE_AVAILABLE = true;
                        PLAYBACK_INSTRUMENTS_AVAILABLE = true;
                        FOLLOW_MODE_AVAILABLE = true;
                        TRANSPOSING_AVAILABLE = true;
                        INSTRUMENT_VOLUME_CONTROL_AVAILABLE = true;
                        SPEED_TRAINER_AVAILABLE = true;
                        CLEFCHOOSER_AVAILABLE = true;
                        MAX_NUM_SHEETS = int.MaxValue;
                        MARK_AREAS_AND_COMMENTS_AVAILABLE = true;
                        LEAD_SHEET_AVAILABLE = true;
                        EDIT_MODE_AVAILABLE = true;
                        JOURNAL_ALL_PERIODS_AVAILABLE = true;
                        TUNING_SETTING_CHANGABLE = true;
                        break;
                    }
                case AvailableComponentsPreset.PracticeBirdFree:
                    {
                        // Unlimited sheets, but no instruments, transposing, volume control, speed
                        // trainer, clef chooser, full journal or tuning changes.
                        MIDI_MODE_AVAILABLE = true;
                        PLAYBACK_INSTRUMENTS_AVAILABLE = false;
                        FOLLOW_MODE_AVAILABLE = true;
                        EDIT_MODE_AVAILABLE = true;
                        TRANSPOSING_AVAILABLE = false;
                        INSTRUMENT_VOLUME_CONTROL_AVAILABLE = false;
                        SPEED_TRAINER_AVAILABLE = false;
                        CLEFCHOOSER_AVAILABLE = false;
                        MAX_NUM_SHEETS = int.MaxValue;
                        JOURNAL_ALL_PERIODS_AVAILABLE = false;
                        TUNING_SETTING_CHANGABLE = false;
                        break;
                    }
                case AvailableComponentsPreset.PracticeBird:
                    {
                        // Assigns the same flags and values as SolnoLorLitePlus.
                        MIDI_MODE_AVAILABLE = true;
                        PLAYBACK_INSTRUMENTS_AVAILABLE = true;
                        FOLLOW_MODE_AVAILABLE = true;
                        TRANSPOSING_AVAILABLE = true;
                        INSTRUMENT_VOLUME_CONTROL_AVAILABLE = true;
                        SPEED_TRAINER_AVAILABLE = true;
                        CLEFCHOOSER_AVAILABLE = true;
                        MAX_NUM_SHEETS = int.MaxValue;
                        EDIT_MODE_AVAILABLE = true;
                        JOURNAL_ALL_PERIODS_AVAILABLE = true;
                        TUNING_SETTING_CHANGABLE = true;
                        break;
                    }
            }
        }
    }
}
