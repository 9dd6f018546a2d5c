/*
 * Runs the store and MuseScore search managers against a local stub WebServer, started in-process
 * on a free loopback port. Serve rewrites the managers' static address fields, so each test points
 * every manager at its own server and those settings stay until the next Serve. The store is a
 * singleton that each test recreates with createInstance and a Viewer, which records the messages
 * the managers report. Downloads are callback-based and wrapped to block for at most ten seconds.
 * The membership test uses a server subclass whose answer can be changed while the test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.Common.SheetMusicWebSearch;
using SolnoLor.Common.SheetMusicWebSearch.MuseScore;
using SolnoLor.Common.SheetMusicWebSearch.Pelledex;
using WebServices;
using Xamarin.Essentials;
using Xunit;
using Store = SolnoLor.Common.SheetMusicWebSearch.Pelledex.PelledexSearchManager;

namespace TelvaLia.Tests
{
    /// <summary>
    /// The store's and MuseScore's searches through SolnoLor.Common's managers against the local server
    /// (stubs/WebServices) started in this process on a free loopback port.
    /// </summary>
    [Collection("Android host")]
    public class WebSearchTests
    {
        /// <summary>
        /// Folder served by the stub, and also the source of the expected downloaded bytes.
        /// </summary>
        private static readonly string catalogue = Path.Combine(AppContext.BaseDirectory, "data", "catalogue");

        private class Viewer : IMessageViewer
        {
            public readonly List<(MessageBoxType type, string text, MessageBoxTopic topic)> Messages = new List<(MessageBoxType, string, MessageBoxTopic)>();
            /// <summary>
            /// Completes on the first membership-expired message. Later messages leave it
            /// unchanged.
            /// </summary>
            public readonly TaskCompletionSource<string> Expired = new TaskCompletionSource<string>();
            public ShowMessageDelegate MessageOccurred { get; set; }

            public Viewer()
            {
                MessageOccurred = (type, text, topic, data) =>
                {
                    lock (Messages) Messages.Add((type, text, topic));
                    if (topic == MessageBoxTopic.PelledexMembershipExpired) Expired.TrySetResult(text);
                };
            }
        }

        /// <summary>The membership switch that only tests may turn: a paid member's server.</summary>
        private class MemberServer : WebServer
        {
            /// <summary>
            /// A mutable field, so a test can change the membership while the server is running.
            /// The default is status 1, ending a year from today.
            /// </summary>
            public (int, DateTime) Status = (1, DateTime.Today.AddYears(1));
            public MemberServer(string folder, int port) : base(folder, port) { }
            /// <summary>
            /// Only the token "member" gets this status. Any other token gets the base server's
            /// answer.
            /// </summary>
            protected override (int status, DateTime end) Membership(string token) => token == "member" ? Status : base.Membership(token);
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system choose a free port. Stopping the listener releases it
            // for the server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Points every address setting at the server and starts it (when given).</summary>
        private static T Serve<T>(T server, string address = null) where T : WebServer
        {
            server?.Start();
            // A started server's own address wins. With a null server, the given address is used,
            // so managers can be aimed at a port where nothing listens.
            address = server?.Address ?? address;
            Store.serverUrl = address + "/store";
            MuseScoreSearchManager.baseUrl = address + "/musescore";
            MuseScoreSearchEntry.filesUrl = address + "/musescore/files";
            MuseScoreSearchEntry.imagesUrl = address + "/musescore/images";
            return server;
        }

        private static DownloadDataCompletedEventArgs Download(Action<DownloadProgressChangedEventHandler, DownloadDataCompletedEventHandler> start)
        {
            var done = new TaskCompletionSource<DownloadDataCompletedEventArgs>();
            // No progress handler is passed. The completion callback settles the task.
            start(null, (sender, e) => done.TrySetResult(e));
            // Fails the test if no completion arrives within ten seconds.
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        private static string[] Titles(List<SheetMusicSearchEntry> entries) => entries.Select(e => e.Title).ToArray();

        [Fact]
        public void StoreSearchReturnsMatchingScoresInTheAskedOrderAndPages()
        {
            TestLogger.Install();
            using var server = Serve(new WebServer(catalogue, FreePort()));
            Store.createInstance(new Viewer());

            // An empty query sorted by title returns all four catalogue scores.
            var all = Store.Instance.search("", Store.Language.en, Store.SortType.title);
            Assert.Equal(new[] { "Greensleeves", "Minuet in F", "Minuet in G", "Ode to Joy" }, Titles(all));
            // The store writes "Last, First"; an entry turns it round and keeps "unknown" alone.
            Assert.Equal(new[] { "unknown", "Wolfgang Amadeus Mozart" }, all.Take(2).Select(e => e.Composer));
            Assert.True(Store.Instance.allPagesFetched());

            // This query's first page holds only Minuet in G, so more pages remain until
            // getNextPage brings Minuet in F.
            Assert.Equal(new[] { "Minuet in G" }, Titles(Store.Instance.search("minuet", Store.Language.en, Store.SortType.composer, Store.SortDirection.desc, 1, 1)));
            Assert.False(Store.Instance.allPagesFetched());
            Assert.Equal(new[] { "Minuet in F" }, Titles(Store.Instance.getNextPage()));
            Assert.True(Store.Instance.allPagesFetched());
        }

        [Fact]
        public void StoreDownloadGivesTheScoreFileAndItsPreview()
        {
            TestLogger.Install();
            using var server = Serve(new WebServer(catalogue, FreePort()));
            Store.createInstance(new Viewer());
            // Single also checks that the query matches exactly one score.
            SheetMusicSearchEntry entry = Store.Instance.search("ode").Single();

            // The score download must equal the catalogue file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(catalogue, "ode-to-joy.musicxml")), Download((p, d) => entry.downloadScoreAsMxlAsync(p, d)).Result);
            // Only the thumbnail's first four bytes are compared with a fixed header.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, Download(entry.downloadThumbnailAsync).Result.Take(4));
        }

        [Fact]
        public void TokenIsRefusedAsNotAMemberAndOnlyAMembersTokenCountsDownloads()
        {
            TestLogger.Install();
            // The plain server does not treat "member" as a member. The token is not kept, and the
            // stored preference stays empty.
            using (Serve(new WebServer(catalogue, FreePort())))
            {
                Store.createInstance(new Viewer());
                Store.Instance.setToken("member");
                Assert.False(Store.Instance.hasToken());
                Assert.Equal("", Preferences.Get("pelledexapi.usertoken", ""));
            }

            var viewer = new Viewer();
            // Same catalogue, but this server accepts the member token.
            using var server = Serve(new MemberServer(catalogue, FreePort()));
            Store.createInstance(viewer);
            try
            {
                Store.Instance.setToken("member");
                Assert.True(Store.Instance.hasToken());
                // Accepting a token is announced through the viewer.
                Assert.Contains(viewer.Messages, m => m.topic == MessageBoxTopic.PelledexTokenChanged);
                Assert.True(Store.Instance.countDownload(Store.Instance.search("ode").Single().MxlUrl));

                // Expired longer ago than the grace period: the token goes.
                server.Status = (2, DateTime.Today.AddDays(-5));
                // Not awaited. The test waits on the viewer's expiry signal instead.
                Store.Instance.checkForAndHandleExpiredMembershipAsync();
                Assert.True(viewer.Expired.Task.Wait(10000));
                Assert.True(Store.Instance.GracePeriodOver);
                Assert.False(Store.Instance.hasToken());
            }
            finally
            {
                // Clears the stored token so it cannot carry into later tests.
                Preferences.Set("pelledexapi.usertoken", "");
            }
        }

        [Fact]
        public void MuseScoreSearchReturnsEntriesThatDownload()
        {
            TestLogger.Install();
            using var server = Serve(new WebServer(catalogue, FreePort()));
            var manager = new MuseScoreSearchManager(new Viewer());

            var entry = (MuseScoreSearchEntry)manager.Search("ode").Single();
            Assert.Equal(("Ode to Joy", "Ludwig van Beethoven"), (entry.Title, entry.Composer));
            Assert.Equal(new[] { "Violin", "Piano" }, entry.Instruments);
            Assert.Equal(File.ReadAllBytes(Path.Combine(catalogue, "ode-to-joy.musicxml")), Download((p, d) => entry.downloadScoreAsMxlAsync(p, d)).Result);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, Download(entry.downloadThumbnailAsync).Result.Take(4));

            // Filtering on violin leaves only Ode to Joy.
            Assert.Equal(new[] { "Ode to Joy" }, Titles(manager.Search("", 0, new List<MidiInstrument> { MidiInstrument.Violin })));
            // A search with no arguments returns all four scores.
            Assert.Equal(4, manager.Search().Count);
            // The query has no paging, so the app's list stops at this first page.
            Assert.True(manager.allPagesFetched());
            // Asking for a second page yields nothing.
            Assert.Empty(manager.Search(page: 2));
        }

        [Fact]
        public void ServerDownGivesTheErrorPathNotACrash()
        {
            TestLogger.Install();
            // Nothing is started. Every manager is pointed at a freshly freed port with no
            // listener.
            Serve<WebServer>(null, $"http://{IPAddress.Loopback}:{FreePort()}");
            var viewer = new Viewer();
            Store.createInstance(viewer);

            // Both searches answer null when the server cannot be reached.
            Assert.Null(Store.Instance.search("minuet"));
            Assert.Null(new MuseScoreSearchManager(viewer).Search("minuet"));
            Store.Instance.setToken("member");
            Assert.False(Store.Instance.hasToken());
            // The failures are reported to the viewer as error messages.
            Assert.Contains(viewer.Messages, m => m.type == MessageBoxType.Error);
        }
    }
}
