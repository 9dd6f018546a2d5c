/*
 * Builds one search entry from a single score object in the catalogue's JSON reply. It fills the
 * base class's id, file name, composer, title and instrument list, and keeps the first URL for
 * each file kind plus the preview image URL. Any missing field or unexpected shape throws inside
 * the constructor and is logged. The properties not yet filled stay unset, and the rest of the
 * result list is still built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SolnoLor.Common.DataObjects;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;

namespace SolnoLor.Common.SheetMusicWebSearch.Pelledex
{
    public class PelledexSearchEntry : SheetMusicSearchEntry
    {
        /// <summary>
        /// Lower-case markers, compared against the lower-cased given-name part of the composer
        /// field.
        /// </summary>
        private static readonly List<string> Unknown = new List<string> { "unknown", "unbekannt" };

        public static readonly int ItemsPerPage = 20;

        private string mxlUrl;
        private string pdfUrl;
        private string midUrl;
        private string thumbnailUrl;

        public PelledexSearchEntry(JObject score, IMessageViewer messageViewer) : base(messageViewer)
        {
            try
            {
                ScoreId = score["id"].ToString();
                FileName = "pelledex_" + ScoreId + ".xml";

                string[] composerSplit = score["composer"].ToString().Split(',');
                // The composer arrives as "Last, First" and is turned around. Example: "Bach,
                // Johann Sebastian" becomes "Johann Sebastian Bach". When the second part is one
                // of the unknown markers, only that part is kept. A composer without a comma
                // throws here and is logged.
                if (Unknown.Contains(composerSplit[1].Trim().ToLower()))
                {
                    Composer = composerSplit[1].Trim();
                }
                else
                {
                    Composer = (composerSplit[1] + " " + composerSplit[0]).Trim();
                }
                Title = score["title"].ToString();
                // Only the first URL of each file kind is kept; kinds that are missing leave their
                // URL null.
                if (score["files"]["xml"] != null)
                {
                    mxlUrl = score["files"]["xml"][0].ToString();
                }
                if (score["files"]["pdf"] != null)
                {
                    pdfUrl = score["files"]["pdf"][0].ToString();
                }
                if (score["files"]["mid"] != null)
                {
                    midUrl = score["files"]["mid"][0].ToString();
                }
                thumbnailUrl = score["url_preview"].ToString();

                JArray instruments = (JArray)score["instruments"];
                if (instruments != null)
                {
                    List<string> instrumentsList = new List<string>();
                    foreach (JToken instrumentJ in instruments)
                    {
                        JObject instrumentO = (JObject)instrumentJ;
                        string instrument = instrumentO["name"].ToString();

                        if (!string.IsNullOrEmpty(instrument))
                        {
                            // Drops anything after the first parenthesis or equals sign. Example:
                            // "Violin (solo)" becomes "Violin" and "Clarinet=B" becomes
                            // "Clarinet".
                            string instrumentString = instrument.Split('(', '=')[0].Trim();
                            instrumentsList.Add(instrumentString);
                        }
                    }
                    // If there is no instruments array, Instruments is left as the base class set
                    // it.
                    Instruments = instrumentsList.ToArray();
                }
            }
            catch (Exception e)
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();
                Logger.DefaultLogger.logError(LogLevel.DEBUG, methodBase.DeclaringType.Name + ": " + methodBase.Name, e);
            }
        }

        protected override string ThumbnailUrl
        {
            get => thumbnailUrl;
        }

        public override string MxlUrl
        {
            get => mxlUrl;
        }

        protected override string PdfUrl => pdfUrl;

        protected override string MidUrl => midUrl;
    }
}
