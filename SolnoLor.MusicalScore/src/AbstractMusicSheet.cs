/*
 * Holds a sheet's file path, its source measures and the audio samples synced to it;
 * AppendedMusicSheet adds a fixed reference to the MusicSheet it was built for.
 */
using SolnoLor.MusicalScore.VoiceData;
using System.Collections.Generic;
using SolnoLor.AudioIO;

namespace SolnoLor.MusicalScore
{
    public class AbstractMusicSheet
    {
        public string Path { get; set; }
        public List<SourceMeasure> SourceMeasures { get; set; } = new List<SourceMeasure>();
        public List<SheetSyncedAudioSample> SheetSamples { get; } = new List<SheetSyncedAudioSample>();
    }

    public class AppendedMusicSheet : AbstractMusicSheet
    {
        public MusicSheet ParentMusicSheet { get; }

        public AppendedMusicSheet(MusicSheet parentSheet)
        {
            ParentMusicSheet = parentSheet;
        }
    }
}
