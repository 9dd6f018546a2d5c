/*
 * Record of one practice run on a music piece: its start and end, interruptions and results, all
 * as plain settable properties.
 */
using Newtonsoft.Json;

namespace SolnoLor.Common.DataObjects {

    using System;
    using System.Collections.Generic;

    public class Practice {

        public string Id { get; set; }
        public string CustomTitle { get; set; }
        public MusicPiece MusicPiece { get; set; }
        public List<Interruption> Interruptions { get; set; }
        public List<IpmResult> IpmResults { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
