/*
 * Describes one score found by a sheet music web search and downloads its files. Subclasses supply
 * the identity fields and the four URLs. downloadScoreAsMxlAsync picks the URL for the requested
 * file type, appends the client parameters from PelledexSearchManager as a query string, and
 * starts an asynchronous WebClient download. downloadThumbnailAsync fetches the thumbnail without
 * those parameters. For score downloads, a private handler runs before the caller's completion
 * handler and turns a failed request's server error body into a message shown through the injected
 * IMessageViewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using Xamarin.Essentials;

namespace SolnoLor.Common.SheetMusicWebSearch
{
    public abstract class SheetMusicSearchEntry
    {
        /// <summary>
        /// Receives the error text built by handleDownloadStatusCode; it is set once, in the
        /// constructor.
        /// </summary>
        IMessageViewer messageViewer;

        public SheetMusicSearchEntry(IMessageViewer messageViewer)
        {
            this.messageViewer = messageViewer;
        }

        public string ScoreId { get; protected set; }
        public string Title { get; set; }
        public string Composer { get; set; }
        public string[] Instruments { get; set; }
        public string FileName { get; protected set; }

        public abstract string MxlUrl { get; }

        protected abstract string PdfUrl { get; }

        protected abstract string MidUrl { get; }

        protected abstract string ThumbnailUrl { get; }

        /// <summary>
        /// Any fileType other than pdf or mid, including the default musicxml, downloads MxlUrl.
        /// The download starts only when downloadCompleted is non-null, so a call with only a
        /// progress handler does nothing. Each call creates its own WebClient, so calls can
        /// overlap.
        /// </summary>
        public void downloadScoreAsMxlAsync(DownloadProgressChangedEventHandler downloadProgressChanged,
            DownloadDataCompletedEventHandler downloadCompleted, SheetMusicSearchManager.FileType fileType = SheetMusicSearchManager.FileType.musicxml)
        {

            string url;
            switch (fileType)
            {
                case SheetMusicSearchManager.FileType.pdf:
                    url = PdfUrl;
                    break;
                case SheetMusicSearchManager.FileType.mid:
                    url = MidUrl;
                    break;
                default:
                    url = MxlUrl;
                    break;
            }
            WebClient Client = new WebClient();
            // The query string is appended with a leading '?', so the chosen URL must not already
            // carry query parameters.
            url += string.Format("?pelledex_client_app={0}&pelledex_client_id={1}&pelledex_client_secret={2}",
                PelledexSearchManager.clientApp, PelledexSearchManager.clientId, PelledexSearchManager.clientSecret);
            if (downloadProgressChanged != null)
            {
                Client.DownloadProgressChanged += downloadProgressChanged;
            }
            if (downloadCompleted != null)
            {
                Client.DownloadDataCompleted += handleDownloadStatusCode; // first, we hook our function to check error status
                Client.DownloadDataCompleted += downloadCompleted; // then, we hook our caller's function
                Client.DownloadDataAsync(new Uri(url));
            }
        }

        public void downloadThumbnailAsync(DownloadProgressChangedEventHandler downloadProgressChanged,
            DownloadDataCompletedEventHandler downloadCompleted)
        {
            WebClient Client = new WebClient();
            if (downloadProgressChanged != null)
            {
                Client.DownloadProgressChanged += downloadProgressChanged;
            }
            // Unlike the score download, no error handler is attached here, so a failure reaches
            // only the caller's handler through e.Error.
            if (downloadCompleted != null)
            {
                Client.DownloadDataCompleted += downloadCompleted;
                Client.DownloadDataAsync(new Uri(ThumbnailUrl));
            }
        }

        /// <summary>
        /// Runs for every completed score download and does nothing when e.Error is null. A failure
        /// while reading the error is caught and only logged, so the caller's handler still runs
        /// afterwards. Such failures include an error that is not a WebException, a missing
        /// response, or a body without an "errors" object.
        /// </summary>
        private void handleDownloadStatusCode(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    WebException error = (WebException)e.Error;
                    string errorDescription = "Download failed:\n\nServer response from Pelledex:";
                    string responseStream;
                    using (WebResponse response = error.Response)
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        responseStream = reader.ReadToEnd();
                    }
                    // The body is parsed as JSON, and only the first entry of its "errors" object
                    // is used; its key gets an upper-case first letter, e.g. "token" becomes
                    // "Token".
                    var errors = ((dynamic)JsonConvert.DeserializeObject(responseStream))["errors"];
                    Dictionary<string, string> errorDict = errors.ToObject<Dictionary<string, string>>();
                    var key = errorDict.FirstOrDefault().Key;
                    key = char.ToUpper(key[0]).ToString() + key.Substring(1);
                    var value = errorDict.FirstOrDefault().Value;

                    // A 401 clears the stored user token preference and reports the key and value.
                    // A 405 reports only the value, capitalised with underscores turned into
                    // spaces, e.g. "rate_limited" becomes "Rate limited". Any other status shows
                    // just the header line.
                    if (error.Message.Contains("(401) Unauthorized"))
                    {
                        Preferences.Set("pelledexapi.usertoken", "");
                        errorDescription += "\n" + key + " " + value;
                    }
                    else if (error.Message.Contains("(405) Method Not Allowed"))
                    {
                        value = char.ToUpper(value[0]).ToString() + value.Substring(1);
                        value = value.Replace('_', ' ');
                        errorDescription += "\n" + value;
                    }
                    messageViewer.MessageOccurred.Invoke(MessageBoxType.Error, errorDescription, MessageBoxTopic.Default, null);
                }
            }
            catch (Exception ex)
            {
                var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                // Logged at DEBUG level under the declaring class and method name, e.g.
                // "SheetMusicSearchEntry: handleDownloadStatusCode".
                Logger.DefaultLogger.logError(LogLevel.DEBUG, string.Format("{0}: {1}", currentMethod.DeclaringType.Name, currentMethod.Name), ex);
            }
        }
    }
}
