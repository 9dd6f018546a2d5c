// Stand-in for the sheet-music store's web service (search, quota, count-download, file downloads,
// preview images) and for MuseScore's (score.json search, score files, thumbnails): a small HTTP
// server on the loopback address that searches, orders and pages a catalogue folder for real.
// Membership is a paid service: the quota answers "not a member" for every token; only a subclass
// inside the tests may answer otherwise.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace WebServices
{
    public class WebServer : IDisposable
    {
        /// <summary>MuseScore's page size (the client counts pages with the same number).</summary>
        public const int MuseScorePageSize = 20;

        private readonly HttpListener listener = new HttpListener();
        private readonly List<CatalogueScore> scores;

        public WebServer(string catalogueFolder, int port)
        {
            scores = Catalogue.Read(catalogueFolder);
            Address = $"http://{IPAddress.Loopback}:{port}";
            listener.Prefixes.Add(Address + "/");
        }

        public string Address { get; }
        public int Count => scores.Count;

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() => listener.Close();

        /// <summary>
        /// The membership status of a token's owner (0 none, 1 active, 2 expired) and its end date.
        /// </summary>
        protected virtual (int status, DateTime end) Membership(string token) => (0, DateTime.MinValue);

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            (int status, byte[] body, string type) answer;
            try
            {
                lock (scores)
                    answer = Route(request, request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                answer = Error(400, "request", e.Message);
            }
            context.Response.StatusCode = answer.status;
            context.Response.ContentType = answer.type;
            context.Response.OutputStream.Write(answer.body);
            context.Response.Close();
        }

        private (int, byte[], string) Route(HttpListenerRequest request, string[] path)
        {
            string root = request.Url.GetLeftPart(UriPartial.Authority);
            string route = string.Join("/", path.Take(2)) + "/" + path.Length;
            CatalogueScore score = path.Length > 2 ? scores.FirstOrDefault(s => path[2] == s.Id + ".xml" || path[2] == s.Id + ".png" || path[2] == s.Id.ToString()) : null;
            switch (route)
            {
                case "store/search/2" when request.HttpMethod == "POST":
                    return Json(StoreSearch(JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()), root));
                case "store/quota/2":
                    var (status, end) = Membership(Token(request));
                    return Json(new { is_member = status, end_of_membership = end.ToString("yyyy-MM-dd") });
                case "store/files/3" when score != null && path[2].EndsWith(".xml"):
                    return (200, File.ReadAllBytes(score.Path), "application/xml");
                case "store/files/4" when score != null && path[2].EndsWith(".xml") && path[3] == "count-download":
                    if (Membership(Token(request)).status != 1)
                        return Error(401, "token", "no_active_membership");
                    score.Downloads.Add(DateTime.UtcNow);
                    return Json(new { success = true });
                case "store/preview/3" when score != null && path[2].EndsWith(".png"):
                case "musescore/images/5" when score != null && path[3] == score.Secret && path[4] == "score_0.png.jpeg":
                    return (200, Preview(score), "image/png");
                case "musescore/score.json/2":
                    return Json(MuseScoreSearch(request.QueryString));
                // The score.mxl path answers with the plain MusicXML file as application/xml, so
                // nothing needs unpacking; a real .mxl file is compressed MusicXML, a ZIP archive
                // holding the score and a META-INF/container.xml.
                case "musescore/files/5" when score != null && path[3] == score.Secret && path[4] == "score.mxl":
                    score.Views.Add(DateTime.UtcNow);
                    return (200, File.ReadAllBytes(score.Path), "application/xml");
            }
            return Error(404, "file", "not_found");
        }

        private static string Token(HttpListenerRequest request) =>
            (request.Headers["Authorization"] ?? "").Replace("Bearer", "").Trim();

        /// <summary>
        /// The store's search: matching scores, ordered by ord (downloads, last_month_downloads, last,
        /// title, composer, opus; series, theme, epoch and difficulty are not in MusicXML files and
        /// keep title order) in direction dir, then cut into pages of step, counted from 1.
        /// </summary>
        private object StoreSearch(JsonNode query, string root)
        {
            string ord = (string)query["ord"] ?? "downloads";
            DateTime monthAgo = DateTime.UtcNow.AddDays(-30);
            Func<CatalogueScore, IComparable> key = ord switch
            {
                "downloads" => s => s.Downloads.Count,
                "last_month_downloads" => s => s.Downloads.Count(t => t > monthAgo),
                "last" => s => s.Added,
                "composer" => s => s.Composer,
                "opus" => s => s.Opus,
                _ => s => s.Title,
            };
            // Counts and dates come highest first, texts alphabetically, unless dir says otherwise.
            bool descending = (string)query["dir"] == "desc" || (string)query["dir"] != "asc" && (ord.Contains("downloads") || ord == "last");
            var found = scores.Where(s => s.Matches((string)query["search"]));
            found = descending ? found.OrderByDescending(key) : found.OrderBy(key);
            int page = (int?)query["page"] ?? 1, step = (int?)query["step"] ?? 50;
            return new
            {
                count = found.Count(),
                data = found.Skip((page - 1) * step).Take(step).Select(s => new
                {
                    id = s.Id,
                    composer = s.Composer,
                    title = s.Title,
                    files = new { xml = new[] { $"{root}/store/files/{s.Id}.xml" } },
                    url_preview = $"{root}/store/preview/{s.Id}.png",
                    instruments = s.Instruments.Select(name => new { name }),
                }),
            };
        }

        /// <summary>
        /// MuseScore's search: scores matching text, with parts parts and all the instruments (General
        /// MIDI programs) asked for, ordered by sort (relevance: more search words in the title first;
        /// view_count; date_uploaded; comment_count, of which there are none), pages of 20 counted from 1.
        /// </summary>
        private object MuseScoreSearch(System.Collections.Specialized.NameValueCollection query)
        {
            string[] words = (query["text"] ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int parts = int.Parse(query["parts"] ?? "0");
            int[] instruments = (query["instruments"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            Func<CatalogueScore, long> key = query["sort"] switch
            {
                "view_count" => s => s.Views.Count,
                "date_uploaded" => s => s.Added.Ticks,
                "comment_count" => s => 0,
                _ => s => words.Count(s.Title.ToLowerInvariant().Contains),
            };
            var found = scores.Where(s => s.Matches(query["text"]) && (parts == 0 || s.Programs.Length == parts) && instruments.All(s.Programs.Contains))
                .OrderByDescending(key);
            int page = Math.Max(1, int.Parse(query["page"] ?? "1"));
            return new
            {
                count = found.Count(),
                data = found.Skip((page - 1) * MuseScorePageSize).Take(MuseScorePageSize).Select(s => new
                {
                    id = s.Id,
                    secret = s.Secret,
                    title = s.Title,
                    user = new { username = s.Encoder },
                    metadata = new { composer = s.ComposerName, parts = s.Instruments.Select(name => new { name }) },
                }),
            };
        }

        private static (int, byte[], string) Json(object value) => (200, JsonSerializer.SerializeToUtf8Bytes(value), "application/json");

        private static (int, byte[], string) Error(int status, string key, string value) =>
            (status, JsonSerializer.SerializeToUtf8Bytes(new { errors = new Dictionary<string, string> { [key] = value } }), "application/json");

        /// <summary>
        /// A grey-scale PNG of a first page: white paper with systems of one five-line staff per part.
        /// </summary>
        private static byte[] Preview(CatalogueScore score)
        {
            const int width = 120, height = 170;
            int staves = Math.Clamp(score.Programs.Length, 1, 4), system = staves * 14 + 6;
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
                for (int y = 0; y < height; y++)
                {
                    int inSystem = (y - 12) % system, line = inSystem % 14;
                    bool staffLine = y >= 12 && y < height - system && inSystem < staves * 14 && line % 2 == 0 && line < 10;
                    zlib.WriteByte(0);
                    for (int x = 0; x < width; x++)
                        zlib.WriteByte(staffLine && x >= 10 && x < width - 10 ? (byte)0 : (byte)255);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; // 8-bit grey
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in chunk)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            byte[] number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(chunk);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            png.Write(number);
        }
    }
}
