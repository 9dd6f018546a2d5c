/*
 * Wraps the paid catalogue's API through a single shared instance made by createInstance. That
 * instance must exist before Instance is used. Searches are built as POST parameter objects from
 * sort, language and paging options, and the base class sends them and handles paging. The user's
 * bearer token is loaded from Preferences on a device and saved only after setToken confirms an
 * active membership; a 401 reply from the quota or download request clears it.
 * checkForAndHandleExpiredMembershipAsync runs the quota check on a background task and updates
 * the membership status, the grace flag and the expiry message, and countDownload reports each
 * download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.Logging;
using Xamarin.Essentials;
using Resources = GalmeTix.Resources;

namespace SolnoLor.Common.SheetMusicWebSearch.Pelledex
{
    // Authentication
    // https://www.pelledex.com/en/api-documentation/authentication
    public class PelledexSearchManager : SheetMusicSearchManager
    {
        /// <summary>
        /// The service's address, a setting: TELVALIA_STORE_URL points it at another server.
        /// </summary>
        public static string serverUrl = Environment.GetEnvironmentVariable("TELVALIA_STORE_URL") ?? "https://www.pelledex.com/ser";
        public static string baseUrl => serverUrl + "/search";
        public static readonly string clientApp = "YOUR_CLIENT_APP";
        public static readonly int clientId = 4;
        public static readonly string clientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Whole days after the membership end date during which the token is kept and a countdown
        /// message is shown.
        /// </summary>
        private const int GRACE_PERIOD_DURATION = 3;

        public enum SortType
        {
            downloads, last_month_downloads, last, title, composer, series, opus, theme, epoch, difficulty
        }

        public enum SortDirection
        {
            none, asc, desc
        }

        public enum Language
        {
            none, en, de, es
        }

        /// <summary>
        /// Written by the background membership check, so readers may see the old value until that
        /// task has finished.
        /// </summary>
        public PelledexMembershipStatus MembershipStatus { get; private set; }
        public string MembershipExpiredMessage { get; private set; }
        /// <summary>
        /// Only set to true in this class, and no shown code resets it, so one expired check keeps
        /// the grace period over.
        /// </summary>
        public bool GracePeriodOver { get; private set; } = false;
        public bool MembershipValidatedThisSession { get; private set; } = false;
        /// <summary>
        /// Null off-device or after deleteToken; an empty string when nothing has been saved.
        /// hasToken treats both as no token.
        /// </summary>
        private string token = null;
        public static PelledexSearchManager Instance { get; private set; }

        /// <summary>
        /// Creates the shared instance.
        /// </summary>
        /// <param name="messageViewer">The object to report messages (errors etc.) to.</param>
        public static void createInstance(IMessageViewer messageViewer)
        {
            Instance = new PelledexSearchManager(messageViewer);
        }

        private PelledexSearchManager(IMessageViewer messageViewer) : base(messageViewer)
        {
            // Preferences is read only when a device platform is detected, so the token stays null
            // on an unknown platform.
            if (DeviceInfo.Platform != DevicePlatform.Unknown) // if running on mobile
            {
                token = Preferences.Get("pelledexapi.usertoken", "");
            }
            // Default text; the membership check replaces it with a countdown while the grace
            // period lasts.
            MembershipExpiredMessage = Resources.strings.PelledexSearchManager_MembershipExpired;
        }

        /// <summary>
        /// Builds the POST body for the base search. page and step are always sent because the base
        /// class reads both from the body: page for paging and step for the page total.
        /// </summary>
        public List<SheetMusicSearchEntry> search(string searchString = "", Language language = Language.none, SortType sortType = SortType.downloads, SortDirection sortDirection = SortDirection.none, int page = 1, int step = 50)
        {
            // see API documentation for allowed values (content varies over time)
            JObject parameters = new JObject();
            parameters.Add("pelledex_client_app", clientApp);
            parameters.Add("pelledex_client_id", clientId);
            parameters.Add("pelledex_client_secret", clientSecret);
            parameters.Add("ord", sortType.ToString());
            parameters.Add("page", page);
            parameters.Add("step", step);
            if (!string.IsNullOrEmpty(searchString))
            {
                parameters.Add("search", searchString);
            }
            // With no language given, the UI culture decides: a two-letter name of de picks German
            // and anything else picks English. es is sent only when the caller passes it.
            if (language == Language.none)
            {
                string iso6391Language = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                if (iso6391Language == "de")
                {
                    language = Language.de;
                }
                else
                {
                    language = Language.en;
                }
            }
            parameters.Add("lang", language.ToString());

            // With none, no dir field is sent at all.
            if (sortDirection != SortDirection.none)
            {
                parameters.Add("dir", sortDirection.ToString());
            }

            return search(baseUrl, "POST", parameters);
        }

        public bool hasToken()
        {
            // Reports only whether a token string is held, not whether the server still accepts
            // it.
            return !string.IsNullOrEmpty(token);
        }

        /// <summary>
        /// Asks the quota request for is_member and end_of_membership. On any failure it returns
        /// NotChecked with DateTime.MinValue; if only the date fails to parse, the status that was
        /// already read is kept. The token is passed in, so a token can be checked before it is
        /// stored.
        /// </summary>
        private Tuple<PelledexMembershipStatus, DateTime> validateMembership(string token)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();

            string requestUrl = serverUrl + "/quota";
            requestUrl += string.Format("?pelledex_client_app={0}&pelledex_client_id={1}&pelledex_client_secret={2}", clientApp, clientId, clientSecret);

            WebRequest request = WebRequest.Create(requestUrl);

            request.ContentType = "application/json";
            request.Method = "GET";
            // The token goes in a Bearer Authorization header, while the client credentials go in
            // the query string.
            request.Headers[HttpRequestHeader.Authorization] = string.Format("Bearer {0}", token);

            PelledexMembershipStatus membershipStatus = PelledexMembershipStatus.NotChecked;
            DateTime expirationDate = DateTime.MinValue;
            try
            {
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        try
                        {
                            string responseText = responseReader.ReadToEnd();

                            JObject quotaResponse = JObject.Parse(responseText);
                            // The integer is cast straight to the enum, so the enum's numbering
                            // must match the server's values.
                            membershipStatus = ((PelledexMembershipStatus)(int)quotaResponse["is_member"]);
                            // Expects a four-digit year, month and day separated by dashes, parsed
                            // with en-US culture; any other format throws and is logged.
                            expirationDate = DateTime.ParseExact(((string)quotaResponse["end_of_membership"]), "yyyy-MM-dd", new System.Globalization.CultureInfo("en-US", true));
                        }
                        catch (Exception e)
                        {
                            Logger.DefaultLogger.logError(LogLevel.DEBUG,
                                $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                                "Failed interpreting server response.",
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
                // A 401 is recognised by the exception's message text. The user is told the token
                // is invalid and the stored token is cleared.
                if (e.Message.Contains("(401) Unauthorized"))
                {
                    messageViewer.MessageOccurred(MessageBoxType.Warning, Resources.strings.PelledexSearchManager_EnteredTokenInvalid, MessageBoxTopic.Default, null);
                    deleteToken();
                }
                else
                {
                    messageViewer.MessageOccurred(MessageBoxType.Warning, e.Message, MessageBoxTopic.Default, null);
                }

                Logger.DefaultLogger.logError(LogLevel.DEBUG,
                    $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                    "Failed pelledex API quota request.",
                    e
                );
            }

            return new Tuple<PelledexMembershipStatus, DateTime>(membershipStatus, expirationDate);
        }

        /// <summary>
        /// Checks the token before saving it: only Active stores it in Preferences and in memory.
        /// NotChecked, which includes a failed request, and Expired show an error, and any other
        /// status shows nothing.
        /// </summary>
        public void setToken(string token)
        {
            PelledexMembershipStatus membershipStatus = validateMembership(token).Item1;

            if (membershipStatus == PelledexMembershipStatus.Active)
            {
                Preferences.Set("pelledexapi.usertoken", token);
                this.token = token;

                messageViewer.MessageOccurred(MessageBoxType.Info, Resources.strings.PelledexSearchManager_TokenAddedSuccessfully, MessageBoxTopic.PelledexTokenChanged, null);
            }
            else if (membershipStatus == PelledexMembershipStatus.NotChecked || membershipStatus == PelledexMembershipStatus.Expired)
            {
                messageViewer.MessageOccurred(MessageBoxType.Error, Resources.strings.PelledexSearchManager_NoActiveMembership, MessageBoxTopic.Default, null);
            }
        }

        private void deleteToken()
        {
            Preferences.Set("pelledexapi.usertoken", "");
            token = null;
        }

        /// <summary>
        /// Starts the check on a background task and returns at once without handing the task back.
        /// Callers read MembershipStatus, GracePeriodOver and MembershipValidatedThisSession
        /// afterwards, or wait for the PelledexMembershipExpired message.
        /// </summary>
        public void checkForAndHandleExpiredMembershipAsync()
        {
            Task task = new Task(() =>
            {
                MethodBase methodBase = MethodBase.GetCurrentMethod();

                try
                {

                    Tuple<PelledexMembershipStatus, DateTime> validationResult = validateMembership(token);
                    MembershipStatus = validationResult.Item1;
                    DateTime expirationDate = validationResult.Item2;

                    if (MembershipStatus == PelledexMembershipStatus.Expired)
                    {
                        DateTime today = DateTime.Now.Date;
                        // Counts whole days from the end date to today's local date. Example: an
                        // end date 1 day ago gives 1, so the message shows 3 - 1 = 2 days left; 3
                        // or more days ago sets GracePeriodOver.
                        int difference = (int)(today - expirationDate).TotalDays;

                        if (difference >= GRACE_PERIOD_DURATION)
                        {
                            GracePeriodOver = true;
                        }

                        // Tests the property rather than difference, so a grace period already
                        // found over in an earlier check keeps the token deleted.
                        if (GracePeriodOver) // if expiration was longer ago than GRACE_PERIOD_DURATION
                        {
                            MembershipExpiredMessage = Resources.strings.PelledexSearchManager_MembershipExpired;
                            deleteToken();
                        }
                        else
                        {
                            MembershipExpiredMessage = string.Format(Resources.strings.PelledexSearchManager_MembershipRecentlyExpired, GRACE_PERIOD_DURATION - difference);
                        }
                        messageViewer.MessageOccurred(MessageBoxType.Info, MembershipExpiredMessage, MessageBoxTopic.PelledexMembershipExpired, null);
                    }

                    // Set even when the status came back NotChecked, because validateMembership
                    // catches its own failures; it means a check ran, not that it succeeded.
                    MembershipValidatedThisSession = true;

                }
                catch (Exception e)
                {
                    Logger.DefaultLogger.logError(LogLevel.DEBUG,
                        $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                        "Failed membership check.",
                        e
                    );
                }

            });
            task.Start();
        }

        /// <summary>
        /// Reports one download by adding the count-download path and the client credentials to the
        /// file URL, sent with the bearer token. It returns true only when the reply's success
        /// field is true; every failure returns false.
        /// </summary>
        public bool countDownload(string downloadUrl)
        {
            MethodBase methodBase = MethodBase.GetCurrentMethod();

            downloadUrl += string.Format("/count-download?pelledex_client_app={0}&pelledex_client_id={1}&pelledex_client_secret={2}", clientApp, clientId, clientSecret);

            WebRequest request = WebRequest.Create(downloadUrl);

            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers[HttpRequestHeader.Authorization] = string.Format("Bearer {0}", token);

            bool success = false;
            try
            {
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
                    {
                        try
                        {
                            string responseText = responseReader.ReadToEnd();

                            JObject quotaResponse = JObject.Parse(responseText);
                            success = ((bool)quotaResponse["success"]);
                        }
                        catch (Exception e)
                        {
                            Logger.DefaultLogger.logError(LogLevel.DEBUG,
                                $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                                "Failed interpreting server response.",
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
                // A 401 clears the token, as in validateMembership. A 405 is shown as the
                // quota-exceeded message, and any other error shows its raw message.
                if (e.Message.Contains("(401) Unauthorized"))
                {
                    messageViewer.MessageOccurred(MessageBoxType.Warning, Resources.strings.PelledexSearchManager_TokenInvalid, MessageBoxTopic.Default, null);
                    deleteToken();
                }
                else if (e.Message.Contains("(405) Method Not Allowed"))
                {
                    messageViewer.MessageOccurred(MessageBoxType.Warning, Resources.strings.PelledexSearchManager_QuotaExceeded, MessageBoxTopic.Default, null);
                }
                else
                {
                    messageViewer.MessageOccurred(MessageBoxType.Warning, e.Message, MessageBoxTopic.Default, null);
                }

                Logger.DefaultLogger.logError(LogLevel.DEBUG,
                    $"{methodBase.DeclaringType.Name}: {methodBase.Name}",
                    "Failed pelledex API quota request.",
                    e
                );
            }

            return success;
        }

        /// <summary>
        /// Makes one entry for each score whose files object has an xml property; scores without
        /// MusicXML are skipped.
        /// </summary>
        protected override List<SheetMusicSearchEntry> parseSearchResponse(JObject response)
        {
            List<SheetMusicSearchEntry> searchEntries = new List<SheetMusicSearchEntry>();

            foreach (JToken jToken in response["data"].Children())
            {
                JObject score = (JObject)jToken;
                foreach (JToken jToken2 in jToken["files"])
                {
                    // The cast needs files to be a JSON object, because each child has to be a
                    // named property.
                    JProperty jFile = (JProperty)jToken2;
                    if (jFile.Name == "xml")
                    {
                        searchEntries.Add(new PelledexSearchEntry(score, messageViewer));
                    }
                }
            }

            return searchEntries;
        }
    }
}
