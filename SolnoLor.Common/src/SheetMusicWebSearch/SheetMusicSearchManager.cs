/*
 * Runs one catalogue query over HTTP, reads the reply's count into a page total and hands the
 * parsed JSON to a subclass, which turns it into entries. search stores the URL, method and
 * parameter object, so getNextPage can send the same request again with the page number raised by
 * one. allPagesFetched compares that stored page with the page total from the last reply. These
 * fields are overwritten by every search, so one instance tracks only one query at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using Newtonsoft.Json.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;

namespace SolnoLor.Common.SheetMusicWebSearch
{
    public abstract class SheetMusicSearchManager
    {
        public enum FileType { musicxml, pdf, mid }

        private static readonly string TAG = "RestConnector";

        protected readonly IMessageViewer messageViewer;

        protected string searchUrl;
        protected string requestMethod;
        protected JObject parameters;
        protected int page;
        protected int numberOfScores;
        protected int numberOfPages;

        protected SheetMusicSearchManager(IMessageViewer messageViewer)
        {
            this.messageViewer = messageViewer;
        }

        public List<SheetMusicSearchEntry> getNextPage()
        {
            // The page number lives in the parameter object, so a search sent without one has
            // nothing to advance and gets an empty list here instead of a new request.
            if (parameters == null)
            {
                return new List<SheetMusicSearchEntry>();
            }
            // Raises the page in the same JObject that search then reads back. Example: after a
            // search for page 1, the first call sends page 2 and the second sends page 3.
            page++;
            parameters["page"] = page;
            return search(searchUrl, requestMethod, parameters);
        }

        public bool allPagesFetched()
        {
            // This is also true before any reply has been read and after a failed request, because
            // both page and numberOfPages are 0 then. Example: a count of 120 with step 50 gives 3
            // pages, so this turns true once page reaches 3.
            return page >= numberOfPages;
        }

        protected List<SheetMusicSearchEntry> search(string searchUrl, string requestMethod = "GET", JObject parameters = null)
        {
            // Reset first, so a failed or empty reply leaves a page total of 0 and paging stops.
            numberOfPages = 0;
            this.searchUrl = searchUrl;
            this.requestMethod = requestMethod;
            this.parameters = parameters;
            // The explicit int cast needs a page field whenever a parameter object is given.
            page = parameters != null ? (int)parameters["page"] : 0;
            string contentType = "application/json";

            MethodBase methodBase = MethodBase.GetCurrentMethod();

            try
            {
                WebRequest request = WebRequest.Create(searchUrl);

                request.ContentType = contentType;
                request.Method = requestMethod;
                request.Proxy = null;

                if (parameters != null)
                {
                    using (StreamWriter dataStream = new StreamWriter(request.GetRequestStream()))
                    {
                        // Write(object) writes the JObject's ToString(), which is its JSON text.
                        // The body has to be written before GetResponse is called.
                        dataStream.Write(parameters);
                    }
                }

                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    // A non-OK status is only logged here; the body is still read and parsed.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        Logger.DefaultLogger.logError(LogLevel.NORMAL,
                            $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                            $"Error fetching data. Server returned status code: {response.StatusCode}"
                        );
                    }

                    using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        try
                        {
                            string responseText = responseReader.ReadToEnd();

                            // An empty body or the literal text null counts as no results and
                            // leaves the page total at 0.
                            if (string.IsNullOrEmpty(responseText) || responseText.Equals("null"))
                            {
                                return new List<SheetMusicSearchEntry>();
                            }

                            JObject scores = JObject.Parse(responseText);
                            numberOfScores = (int)scores["count"];
                            // Rounds up so a partial last page is counted. Example: count 101 and
                            // step 50 give 101/50 = 2.02, rounded up to 3 pages. A query sent
                            // without a parameter object has no step and no paging; its total stays 0.
                            if (this.parameters != null)
                            {
                                numberOfPages = (int)Math.Ceiling((double)numberOfScores / (int)this.parameters["step"]);
                            }

                            return parseSearchResponse(scores);
                        }
                        catch (Exception e)
                        {
                            // A parse failure, or a failure inside the subclass, is logged and
                            // falls through to the empty list at the end.
                            Logger.DefaultLogger.logError(LogLevel.DEBUG,
                                $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                                "Failed parseScoreArray",
                                e
                            );
                        }
                        finally
                        {
                            response.Close();
                        }
                    }
                }
            }
            catch (WebException e)
            {
                Logger.DefaultLogger.logError(LogLevel.DEBUG,
                    $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                    "Failed fetching scores",
                    e
                );
                // A failed request returns null. Callers therefore get null when the request
                // failed and an empty list when there are no results or the reply could not be
                // read.
                return null;
            }

            return new List<SheetMusicSearchEntry>();
        }

        /// <summary>
        /// Receives the whole parsed reply, including count, and returns the entries to show.
        /// </summary>
        protected abstract List<SheetMusicSearchEntry> parseSearchResponse(JObject scores);
    }
}
