/*
 * Holds a beam still being read, with its collected ids and last XML tag; close() drops the beam
 * and ids but keeps lastXmlTag.
 */
using System.Collections.Generic;
using MusicalScore_Beam = SolnoLor.MusicalScore.VoiceData.Beam;

namespace SolnoLor.MusicalScore.ScoreIO
{
    public class OpenBeam
    {
        public MusicalScore_Beam beam;
        public List<int> beamIds = new List<int>();
        public string lastXmlTag = "";

        public void close()
        {
            beam = null;
            beamIds.Clear();
        }
    }
}
