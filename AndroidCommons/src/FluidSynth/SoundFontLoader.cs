using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AndroidCommons.FluidSynth.Settings;

using SolnoLor.Common.Logging;
using SolnoLor.Common.Enums;

using Android.Content.Res;

namespace AndroidCommons.FluidSynth
{
    /// <summary>
    /// Bridges FluidSynth's sound font file callbacks to the Android asset manager, so sound fonts
    /// are read from the app package instead of the file system.
    /// </summary>
    public class SoundFontLoader : IDisposable
    {
        internal FluidSynthSafeHandle NativeSoundfontLoader;

        AssetManager _AssetManager;
        Dictionary<IntPtr, Stream> _fileHandles;

        MemoryStream _memoryStream;

        // Native code holds only pointers to the callbacks, so the loader keeps the delegates.
        DllWrapper.sfloader_callback_open _open;
        DllWrapper.sfloader_callback_read _read = read;
        DllWrapper.sfloader_callback_seek _seek = seek;
        DllWrapper.sfloader_callback_tell _tell = tell;
        DllWrapper.sfloader_callback_close _close = close;

        public SoundFontLoader(FluidSettings settings, AssetManager assets)
        {
            NativeSoundfontLoader = DllWrapper.new_fluid_defsfloader(settings.NativeSettings);

            _AssetManager = assets;
            _fileHandles = new Dictionary<IntPtr, Stream>();

            // The loader must be registered with the synth before any sound font is loaded through
            // it; the callbacks are only invoked during loading.
            DllWrapper.fluid_sfloader_set_callbacks(NativeSoundfontLoader, _open = open, _read, _seek, _tell, _close);
        }

        protected IntPtr open(string filename)
        {
            try
            {
                using (var assetStream = _AssetManager.Open(filename))
                using (var reader = new StreamReader(assetStream))
                {
                    // The whole asset is copied into memory because asset streams cannot seek, and
                    // the native reader seeks and asks for the position.
                    _memoryStream = new MemoryStream();
                    reader.BaseStream.CopyTo(_memoryStream);
                }
                // The handle keeps the stream reachable while native code holds only this
                // pointer; it is passed back as the handle to read, seek, tell and close.
                var fs_p = GCHandle.ToIntPtr(GCHandle.Alloc(_memoryStream, GCHandleType.Normal));
                _fileHandles.Add(fs_p, _memoryStream);

                return fs_p;
            }
            catch (Exception ex)
            {
                Logger.DefaultLogger.logError(LogLevel.INFO, "SFLoad open callback", ex);
                throw;
            }
        }
        /// <summary>
        /// Always reports success (0), even when the stream returned fewer than count bytes.
        /// </summary>
        protected static int read(IntPtr buffer, int count, IntPtr handle)
        {
            var ms = (MemoryStream)GCHandle.FromIntPtr(handle).Target;

            byte[] data = new byte[count];
            ms.Read(data, 0, count);
            System.Runtime.InteropServices.Marshal.Copy(data, 0, buffer, count);

            return 0;
        }
        protected static int seek(IntPtr handle, int offset, int origin)
        {
            // The origin value from native code is cast straight to SeekOrigin, so it must use the
            // same numbering: 0 start, 1 current, 2 end.
            return (int)((MemoryStream)GCHandle.FromIntPtr(handle).Target).Seek(offset, (System.IO.SeekOrigin)origin);
        }
        protected static int tell(IntPtr handle)
        {
            return (int)((MemoryStream)GCHandle.FromIntPtr(handle).Target).Position;
        }
        protected static int close(IntPtr handle)
        {
            ((MemoryStream)GCHandle.FromIntPtr(handle).Target).Close();
            return 0;
        }

        /// <summary>
        /// Frees only the first registered handle and closes only the last opened stream, so this
        /// assumes a single sound font was opened.
        /// </summary>
        public void Dispose()
        {
            var fs = GCHandle.FromIntPtr(_fileHandles.Keys.First());
            fs.Free();
            if (_memoryStream.CanRead)
            {
                _memoryStream.Close();
            }

            // The native loader is not deleted here: the synth it was added to frees it when the
            // synth is deleted, and a second delete corrupts the heap.
        }
    }
}
