// Stand-in for the device's sound card: ALSA's default output device (which FluidSynth's audio driver opens)
// becomes a file sink. The raw 16-bit stereo 44.1 kHz samples are appended, at real-time pace (pv), to the file
// named by the setting ANDROID_AUDIO_SINK (default: audio-out.raw in the app's data folder). Installed, with an
// empty sink, when the first Context is made, unless ALSA_CONFIG_PATH is set already.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Android.Media
{
    public static class SoundCard
    {
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetNativeEnvironment(string name, string value, int overwrite);

        [DllImport("libc", EntryPoint = "getenv")]
        private static extern IntPtr GetNativeEnvironment(string name);

        /// <summary>The file that receives the played audio.</summary>
        public static string SinkFile { get; private set; }

        internal static void Install()
        {
            if (SinkFile != null || GetNativeEnvironment("ALSA_CONFIG_PATH") != IntPtr.Zero)
                return;
            string data = Path.GetDirectoryName(Xamarin.Essentials.FileSystem.AppDataDirectory);
            SinkFile = Environment.GetEnvironmentVariable("ANDROID_AUDIO_SINK") is string sink && sink.Length > 0 ? sink : Path.Combine(data, "audio-out.raw");
            // Each process starts with an empty sink.
            File.Delete(SinkFile);
            string config = Path.Combine(data, "asound-sink.conf");
            File.WriteAllText(config, "pcm.!default { type file; slave.pcm \"null\"; format \"raw\"; file \"| exec pv -q -L 176400 >> '"
                + SinkFile.Replace("'", "") + "'\" }\n");
            SetNativeEnvironment("ALSA_CONFIG_PATH", "/usr/share/alsa/alsa.conf:" + config, 1);
        }
    }
}
