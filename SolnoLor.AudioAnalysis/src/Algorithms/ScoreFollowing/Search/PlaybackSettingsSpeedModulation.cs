/*
 * Builds a ladder of tempo variants around a default tempo for the score-following search, and
 * maps each variant back to its tempo ratio against the default.
 * createSpeedModulatedPlaybackSettings fills the settings list and a parallel ratio list in the
 * same order, and records the fastest and slowest variants. prepareForSearchMode refreshes the
 * ratio for the last search-mode tempo and for the speed calculator's current tempo.
 * getDefault2SpeedModRatio then looks up a ratio through the settings' position in the list.
 */
using System;
using System.Collections.Generic;
using SolnoLor.Common.DataObjects;
using SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.ExpectedTones;

namespace SolnoLor.AudioAnalysis.Algorithms.ScoreFollowing.Search
{
    class PlaybackSettingsSpeedModulation
    {
        public List<PlaybackSettings> PlaybackSettingsList;

        public PlaybackSettings MaxSpeedPlaybackSettings;
        public PlaybackSettings MinSpeedPlaybackSettings;
        public PlaybackSettings PlaybackSpeedCalculatorPlaybackSettings;
        public PlaybackSettings DefaultPlaybackSettings;

        public List<Dictionary<ExpectedTone, float>> ExpectedTonesTimeBuffer = new List<Dictionary<ExpectedTone, float>>();

        public float PlaybackSpeedCalculatorPlaybackSettingsRatio = 0f;
        public float LastSearchModeBPM = 0f;

        public readonly float MinMaxSpeedRatio = 3f;
        private List<float> default2SpeedModRatios = new List<float>();

        public PlaybackSettingsSpeedModulation(PlaybackSettings defaultPlaybackSettings, AbstractPlaybackSpeedCalculator playbackSpeedCalculator)
        {
            PlaybackSpeedCalculatorPlaybackSettings = playbackSpeedCalculator.PlaybackSettings;
            DefaultPlaybackSettings = new PlaybackSettings(defaultPlaybackSettings);
            LastSearchModeBPM = defaultPlaybackSettings.BeatsPerMinute;
        }

        /// <summary>
        /// Must run after createSpeedModulatedPlaybackSettings, because writing index 1 throws
        /// while the ratio list is still empty. A calculator at 90 BPM against a default of 120
        /// gives a ratio of 0.75.
        /// </summary>
        public void prepareForSearchMode()
        {
            PlaybackSpeedCalculatorPlaybackSettingsRatio = PlaybackSpeedCalculatorPlaybackSettings.BeatsPerMinute / DefaultPlaybackSettings.BeatsPerMinute;
            default2SpeedModRatios[1] = LastSearchModeBPM / DefaultPlaybackSettings.BeatsPerMinute;
        }

        /// <summary>
        /// The position in the settings list is also the position in the ratio list, since both are
        /// filled in step. The calculator's settings, which are not in the list, get their own
        /// ratio, and any other settings yield -1.
        /// </summary>
        public float getDefault2SpeedModRatio(PlaybackSettings pbSettings)
        {
            var index = PlaybackSettingsList.IndexOf(pbSettings);

            if (index >= 0)
                return default2SpeedModRatios[index];
            else if (pbSettings == PlaybackSpeedCalculatorPlaybackSettings)
                return PlaybackSpeedCalculatorPlaybackSettingsRatio;

            return -1;
        }

        public List<PlaybackSettings> createSpeedModulatedPlaybackSettings()
        {
            List<PlaybackSettings> playbackSettingsList = new List<PlaybackSettings>();
            MaxSpeedPlaybackSettings = DefaultPlaybackSettings;
            MinSpeedPlaybackSettings = DefaultPlaybackSettings;
            playbackSettingsList.Add(DefaultPlaybackSettings);
            // Index 0 is always the default tempo with ratio 1, and index 1 is the last
            // search-mode tempo; prepareForSearchMode depends on these fixed positions.
            default2SpeedModRatios.Add(1f);

            playbackSettingsList.Add(new PlaybackSettings(DefaultPlaybackSettings.Rhythm, LastSearchModeBPM));
            default2SpeedModRatios.Add(LastSearchModeBPM / DefaultPlaybackSettings.BeatsPerMinute);

            PlaybackSettings playbackSettings;

            float defBPM = DefaultPlaybackSettings.BeatsPerMinute;

            // Each step scales the tempo by a further 15 percent, multiplying in one branch and
            // dividing in the other.
            float b = 1.15f;

            for (int i = 1; i < 20; i++)
            {
                float disp = (float)Math.Pow(b, i);

                float slowTempo = (float)(defBPM * disp);
                float fastTempo = (float)(defBPM / disp);

                // Since 1.15^7 ≈ 2.66 and 1.15^8 ≈ 3.06, steps 1 to 7 pass both bounds, giving 16
                // settings in all; at 120 BPM they span about 45.1 to 319.2 BPM.
                if (slowTempo <= defBPM * MinMaxSpeedRatio)
                {
                    playbackSettings = new PlaybackSettings(DefaultPlaybackSettings.Rhythm, slowTempo);
                    playbackSettingsList.Add(playbackSettings);
                    default2SpeedModRatios.Add(disp);

                    // Only the multiplied tempos compete for the maximum and only the divided ones
                    // for the minimum; the index 1 tempo is never compared.
                    if(playbackSettings.BeatsPerMinute > MaxSpeedPlaybackSettings.BeatsPerMinute)
                        MaxSpeedPlaybackSettings = playbackSettings;
                }
                if (fastTempo >= defBPM / MinMaxSpeedRatio)
                {
                    playbackSettings = new PlaybackSettings(DefaultPlaybackSettings.Rhythm, fastTempo);
                    playbackSettingsList.Add(playbackSettings);
                    default2SpeedModRatios.Add(1/disp);

                    if (playbackSettings.BeatsPerMinute < MinSpeedPlaybackSettings.BeatsPerMinute)
                        MinSpeedPlaybackSettings = playbackSettings;
                }

                // Both bounds fail at the same step, because disp above 3 means 1/disp below 1/3,
                // so the loop stops long before its limit of 20.
                if (slowTempo > defBPM * MinMaxSpeedRatio && fastTempo < defBPM / MinMaxSpeedRatio)
                    break;
            }


            PlaybackSettingsList = playbackSettingsList;
            return playbackSettingsList;
        }
    }
}
