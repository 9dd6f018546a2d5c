/*
 * Builds a GET query URL for the public score catalogue from search text, part count, instruments,
 * sort order and page, and sends it through the base class's search without a parameter object.
 * Because of that, getNextPage on this manager returns an empty list, and each further page has to
 * be asked for by calling Search with its page number.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;

namespace SolnoLor.Common.SheetMusicWebSearch.MuseScore
{
    // Parameterdescription
    // http://musescore.org/de/developers/get-common-score-score-json-part-99  
    public class MuseScoreSearchManager : SheetMusicSearchManager
    {
        public enum SortType
        {
            relevance, view_count, date_uploaded, comment_count
        }

        /// <summary>
        /// The catalogue's address, a setting: TELVALIA_MUSESCORE_API_URL points it at another server.
        /// </summary>
        public static string baseUrl = Environment.GetEnvironmentVariable("TELVALIA_MUSESCORE_API_URL") ?? "http://api.musescore.com/services/rest";
        /// <summary>
        /// Begins with a question mark, so every later parameter is added with an ampersand.
        /// </summary>
        private readonly string authKey = "?oauth_consumer_key=YOUR_CONSUMER_KEY";


        public MuseScoreSearchManager(IMessageViewer messageViewer) : base(messageViewer)
        {
        }

        public List<SheetMusicSearchEntry> Search(string searchString = "", int numberOfParts = 0, List<MidiInstrument> instruments = null, SortType sortType = SortType.relevance, int page = 0)
        {
            string searchUrl = baseUrl + "/score.json" + authKey;

            if (!string.IsNullOrEmpty(searchString))
            {
                // Escaped so spaces and symbols in the user's text cannot break the query string.
                searchUrl += "&text=" + Uri.EscapeDataString(searchString);
            }
            if (numberOfParts > 0)
            {
                searchUrl += "&parts=" + numberOfParts.ToString();
            }
            if (instruments != null && instruments.Count > 0)
            {
                // Instruments are sent as a comma-separated list of the MidiInstrument enum's
                // integer values, with the first one written without a leading comma.
                searchUrl += "&instruments=" + ((int)instruments[0]).ToString();
                for (int i = 1; i < instruments.Count; i++)
                {
                    searchUrl += "," + ((int)instruments[i]).ToString();
                }
            }
            searchUrl += "&sort=" + sortType.ToString();
            // Page 0 or below sends no page parameter.
            if (page > 0)
            {
                searchUrl += "&page=" + page.ToString();
            }

            return search(searchUrl);
        }

        /// <summary>
        /// Makes one entry for each score in the reply's data array. This query is sent without a
        /// parameter object, so it has no paging: the page total stays 0 and the list stops at the
        /// first page.
        /// </summary>
        protected override List<SheetMusicSearchEntry> parseSearchResponse(JObject scores)
        {
            List<SheetMusicSearchEntry> searchEntries = new List<SheetMusicSearchEntry>();
            foreach (JToken score in scores["data"].Children())
            {
                searchEntries.Add(new MuseScoreSearchEntry((JObject)score, messageViewer));
            }
            return searchEntries;
        }
    }
}
