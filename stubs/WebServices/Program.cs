// Stand-in for the sheet-music store's and MuseScore's web services: starts the local server.
// Arguments: --catalogue <folder of MusicXML files> (default tests/data/catalogue), --port <n> (default 5080).
using System;
using System.Threading;

namespace WebServices
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = "tests/data/catalogue";
            int port = 5080;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--catalogue") folder = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            var server = new WebServer(folder, port);
            server.Start();
            Console.WriteLine($"Serving {server.Count} scores from {folder} at {server.Address}; point the app at it with:");
            Console.WriteLine($"export TELVALIA_STORE_URL={server.Address}/store TELVALIA_MUSESCORE_API_URL={server.Address}/musescore");
            Console.WriteLine($"export TELVALIA_MUSESCORE_FILES_URL={server.Address}/musescore/files TELVALIA_MUSESCORE_IMAGES_URL={server.Address}/musescore/images");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
