/*
 * Builds one entry from a score object in the public catalogue's reply. It keeps the id, secret
 * and uploader name, and makes the thumbnail and MusicXML addresses by putting the id and secret
 * into fixed URL templates; no PDF or MIDI is offered. The fields read before the try block throw
 * out of the constructor when missing, and only the instrument list is guarded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;

namespace SolnoLor.Common.SheetMusicWebSearch.MuseScore
{
    public class MuseScoreSearchEntry : SheetMusicSearchEntry
    {
        /// <summary>
        /// The file and image servers' addresses, settings: TELVALIA_MUSESCORE_FILES_URL and
        /// TELVALIA_MUSESCORE_IMAGES_URL point them at another server.
        /// </summary>
        public static string filesUrl = Environment.GetEnvironmentVariable("TELVALIA_MUSESCORE_FILES_URL") ?? "http://static.musescore.com";
        public static string imagesUrl = Environment.GetEnvironmentVariable("TELVALIA_MUSESCORE_IMAGES_URL") ?? "https://df0hmxkf905p0.cloudfront.net/estatic-w300-h420-cfill-gn";

        /// <summary>
        /// In each template, {0} is the score id, {1} is the secret and {2} the server's address.
        /// </summary>
        protected static readonly string _thumbnailUrl = "{2}/{0}/{1}/thumb.png";
        protected static readonly string _highResThumbnailUrl = "{2}/{0}/{1}/score_0.png.jpeg";
        protected static readonly string _mxlUrl = "{2}/{0}/{1}/score.mxl";

        public static readonly int ItemsPerPage = 20;

        public MuseScoreSearchEntry(JObject score, IMessageViewer messageViewer) : base(messageViewer)
        {
            ScoreId = score["id"].ToString();
            Secret = score["secret"].ToString();
            Username = score["user"]["username"].ToString();

            Composer = score["metadata"]["composer"].ToString();
            Title = score["title"].ToString();
            FileName = "musescore_" + ScoreId + ".xml";

            try
            {
                // A missing parts array leaves Instruments as the base class set it.
                JArray parts = (JArray)score["metadata"]["parts"];
                if (parts != null)
                {
                    List<string> instrumentsList = new List<string>();
                    foreach (JToken instrumentJ in parts)
                    {
                        JObject instrumentO = (JObject)instrumentJ;
                        // Names are trimmed, and names left empty are skipped.
                        string instrument = instrumentO["name"].ToString().Trim();

                        if (!string.IsNullOrEmpty(instrument))
                        {
                            instrumentsList.Add(instrument);
                        }
                    }
                    Instruments = instrumentsList.ToArray();
                }
            }
            catch (Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.DEBUG, $"{methodBase.DeclaringType.Name}: {methodBase.Name}", e);
            }
        }
        #region Properties

        public string Secret { get; protected set; }

        public string Username { get; protected set; }

        protected override string ThumbnailUrl
        {
            // Built on every read from the high-resolution template, so it always follows the
            // current ScoreId and Secret.
            get => string.Format(_highResThumbnailUrl, ScoreId, Secret, imagesUrl);
        }

        public override string MxlUrl
        {
            get => string.Format(_mxlUrl, ScoreId, Secret, filesUrl);
        }

        /// <summary>
        /// This catalogue's entries have no PDF or MIDI address.
        /// </summary>
        protected override string PdfUrl => null;

        protected override string MidUrl => null;

        #endregion

    }
}
