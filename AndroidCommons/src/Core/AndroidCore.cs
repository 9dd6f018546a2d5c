/*
 * Builds and holds the single application core on Android. A static entry method sets up the
 * logger, loads the default preview image and font, builds the settings, file storage path and
 * factory, and picks a MIDI player by API level. It then constructs the core with its library
 * manager and ties recording to the pitch monitor. Static members expose the instance, library
 * manager, font, preview image and storage path to the rest of the app. Initialization returns
 * early once core, library manager and font all exist, and any failure is logged, not thrown. The
 * instance builds its sheet display later and saves the record-while-monitoring preference.
 */
using Android.Content;
using Android.Graphics;

using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;

using SolnoLor.AudioIO.Playback;
using SolnoLor.AudioIO.Interfaces;

using SolnoLor.Common;
using SolnoLor.Common.Enums;
using SolnoLor.Common.Interfaces;
using SolnoLor.RenderingCommon;
using Logger = SolnoLor.Common.Logging.Logger;

using SolnoLor.MainCore.PsImplementation;
using AndroidCommons.Rendering;
using AndroidCommons.Library;
using Object = Java.Lang.Object;
using AndroidCommons.Playback;
using AndroidCommons.Audio;

using AndroidCommons.Logging;

namespace AndroidCommons.Core
{
    public class AndroidCore : PsCoreContainer
    {
        private static AndroidCore androidCore;
        private static AndroidLibraryManager libraryManager;

        public static String AppName = "Practice Bird";

        public static string startupIntentFilePath = null;

        public static Typeface SolnoLorFont { get; set; }
        public static Bitmap DefaultPreviewImage;

        public static String FilesPath;

        public static AndroidCore Core
        {
            get { return AndroidCore.androidCore; }
        }
        public static AndroidLibraryManager LibraryManager
        {
            get { return AndroidCore.libraryManager; }
        }

        public static bool WasRunning { get; set; }

        static AndroidCore()
        {
            // The logger is set before any static member is used. The initializer sets it again
            // only if it has since become null.
            Logger.DefaultLogger = new AndroidLogger("SolnoLor");
        }

        private void ipmChanged(ISolnoLorPlaybackClient client, bool pitchMonitorActive)
        {
            // Recording runs only while the pitch monitor is active and the preference is on, so
            // turning the monitor off also requests that recording stop.
            requestRecordingState(pitchMonitorActive && RecordWhileIpm);
        }

        private static void GetFileStorageDir(Android.Content.Context context)
        {
            string filePath;
            // The app-specific directory on external storage is used when it is mounted, and the
            // internal files directory otherwise.
            if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
            {
                filePath = context.GetExternalFilesDir(null).ToString();
            }
            else
            {
                filePath = context.FilesDir.Path;
            }

            var file = new Java.IO.File(filePath);
            // Mkdirs creates any missing directories. Its result is ignored, so a directory that
            // already exists is accepted.
            file.Mkdirs();
            FilesPath = file.Path;
        }

        public static void InitializeAndroidCoreIfNeeded(Android.Content.Context context, IProcessingPipeline pipeline = null)
        {
            try
            {
                if (Logger.DefaultLogger == null)
                {
                    Logger.DefaultLogger = new AndroidLogger("SolnoLor");
                }

                // All three must be present to skip initialization, so a run that failed before
                // setting one of them repeats the whole setup on the next call.
                if (libraryManager != null && androidCore != null && SolnoLorFont != null)
                {
                    Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Core already initialized.");
                    return;
                }

                #region IO initialization

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Got shared prefs");

                // The asset descriptor is used only for the image's length. The bytes are read
                // through a separate stream.
                var defaultSheetImage = context.Assets.OpenFd("defaultSheetImage_Android.png");
                Stream inputStream = context.Assets.Open("defaultSheetImage_Android.png");
                byte[] buffer = new byte[defaultSheetImage.Length];
                // Read is repeated until the buffer holds the whole image.
                int offset = 0;
                int read;
                // The loop stops when the buffer is full or the stream ends. If the stream ends
                // early, the rest of the buffer stays zero and is still passed to the decoder.
                while (offset < buffer.Length && (read = inputStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                {
                    offset += read;
                }
                inputStream.Close();
                defaultSheetImage.Close();
                DefaultPreviewImage = BitmapFactory.DecodeByteArray(buffer, 0, buffer.Length);

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Default image loaded");

                #endregion

                #region Android specific components

                AndroidTextMeasuringHelper tmh = new AndroidTextMeasuringHelper(context.Assets);

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Text measuring helper initialized");

                SolnoLorFont = Typeface.CreateFromAsset(context.Assets, "SolnoLorSymbols.ttf");

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "PS-font initialized");

                var settingsDoc = AndroidSettings.RetrieveAndroidSettingsFile(context);

                SortedDictionary<string, XDocument> sd = new SortedDictionary<string, XDocument>();
                // The settings dictionary has a single profile, keyed "default", which is also the
                // profile named to AndroidSettings.
                sd.Add("default", settingsDoc);

                ISettings settings = new AndroidSettings(sd, "default", context);

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Settings initialized");

                GetFileStorageDir(context);

                AndroidSolnoLorFactory factory = new AndroidSolnoLorFactory(context);

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "SolnoLor factory initialized");

                IMultiAudioFilePlayer audioFilePlayer = new MultiAudioFilePlayer(AndroidAudioFilePlayerFactory.getInstance());

                IAudioPlayer audioSampleMidiPlayer;
                IAudioMetronomePlayer metronome;

                // API level 19 or lower uses MidiPlayer, and newer levels use FluidSynth with a
                // bundled soundfont. Each player also serves as the metronome, hence the casts.
                if ((int)Android.OS.Build.VERSION.SdkInt <= 19)
                {
                    audioSampleMidiPlayer = new MidiPlayer(context);
                    metronome = (MidiPlayer)audioSampleMidiPlayer;
                }
                else
                {
                    audioSampleMidiPlayer = new FluidSynthPlayer(context, "SoundFonts/Masterpiece.sf2");
                    metronome = (FluidSynthPlayer)audioSampleMidiPlayer;
                }

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Android sample player initialized");

                // The static library manager is assigned inside the argument list, before the core
                // exists. Context is set through the object initializer, so it is still null while
                // the base constructor runs.
                androidCore = new AndroidCore(
                    libraryManager = new AndroidLibraryManager(context, "lib.xml", "sheets", "thumbnails"),
                    null,
                    pipeline,
                    metronome,
                    audioSampleMidiPlayer,
                    audioFilePlayer,
                    factory,
                    tmh,
                    settings
                )
                {
                    Context = context
                };

                androidCore.initializeAudioComponents();

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Android core initialized");

                // The core itself fills all three roles the library manager is initialized with,
                // and the library is retrieved only after that.
                libraryManager.initialize(androidCore, androidCore, androidCore);
                libraryManager.retrieveLibrary();

                Logger.DefaultLogger.log(LogLevel.INFO, "InitializeAndroidCore", "Android library initialized");

                #endregion

                // The field is written directly, so loading the stored value does not write it
                // back. The value defaults to true when no preference is stored.
                androidCore._recordWhileIpm = global::Xamarin.Essentials.Preferences.Get("core_recordWhileIpm", true);
                // The handler is attached after the preference is loaded and before the mode is
                // requested, so the first pitch-monitor change already sees the stored setting.
                androidCore.PitchMonitorChanged += androidCore.ipmChanged;

                androidCore.requestMode(PsMode.Midi);
            }
            catch (Exception ex)
            {
                if (Logger.DefaultLogger != null)
                {
                    Logger.DefaultLogger.logError(LogLevel.ERR, "InitializeAndroidCore",
                        "An error occured while initializing Core", ex);
                }
            }
        }

        public AndroidMusicSheetDisplay MusicSheetDisplay { get; private set; }

        /// <summary>
        /// This handle is manual-reset: once the display is built, it stays set.
        /// </summary>
        private System.Threading.EventWaitHandle _displayInitialized
            = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

        public AndroidCore(ILibraryManager library, IMailController sendMail, IProcessingPipeline pipeline, IAudioMetronomePlayer metronome, IAudioPlayer audioSampleMidiPlayer, IMultiAudioFilePlayer audioFilePlayer, ISolnoLorFactory factory, IFontManager tmh, ISettings settings)
            : base(library, sendMail, pipeline, metronome, audioSampleMidiPlayer, audioFilePlayer, factory, tmh, settings, null) { }

        public Context Context { get; private set; }

        private bool _recordWhileIpm;
        public bool RecordWhileIpm
        {
            get { return _recordWhileIpm; }
            set
            {
                // The preference is written only when the value actually changes.
                if (_recordWhileIpm != value)
                {
                    _recordWhileIpm = value;
                    global::Xamarin.Essentials.Preferences.Set("core_recordWhileIpm", _recordWhileIpm);
                }
            }
        }

        public void CreateMusicSheetDisplayComponents()
        {
            MusicSheetDisplay = new AndroidMusicSheetDisplay(this);

            initializeMusicSheetDisplay(MusicSheetDisplay,
                                        this,
                                        libraryManager.getThumbnailImageSize(),
                                        false);

            _displayInitialized.Set();
        }
    }
}
