/*
 * Declares the P/Invoke bindings into the native fluidsynth library that the settings, synth and
 * soundfont wrappers call. Native objects come back as FluidSynthSafeHandle values and are passed
 * back the same way. Because that handle's ReleaseHandle frees nothing, each native object lives
 * until its matching delete_ function is called. The Cdecl delegate types let native soundfont
 * loading call back into managed code for open, read, seek, tell and close. Preset names are
 * fetched as raw pointers and copied into managed strings by a small wrapper.
 */
using System;

namespace AndroidCommons.FluidSynth
{
	class DllWrapper
	{
		/// <summary>
		/// Every import below binds to this library name, which the runtime resolves when the first
		/// imported function is called.
		/// </summary>
		const string FLUIDSYNTH_ASSEMBLY = "fluidsynth.so";

		/// <summary>
		/// Cdecl matches the C library's calling convention. Any delegate instance handed to native
		/// code through fluid_sfloader_set_callbacks must stay referenced on the managed side as
		/// long as the loader can call it, or the garbage collector may reclaim it.
		/// </summary>
		[System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public delegate IntPtr sfloader_callback_open (string filename);
		/// <summary>
		/// In the fluidsynth loader API, the IntPtr handle parameters of read, seek, tell and close
		/// carry the value that the open delegate returned.
		/// </summary>
		[System.Runtime.InteropServices.UnmanagedFunctionPointer (System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public delegate int sfloader_callback_read (IntPtr buffer, int count, IntPtr handle);
		[System.Runtime.InteropServices.UnmanagedFunctionPointer (System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public delegate int sfloader_callback_seek (IntPtr handle, int offset, int origin);
		[System.Runtime.InteropServices.UnmanagedFunctionPointer (System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public delegate int sfloader_callback_tell (IntPtr handle);
		[System.Runtime.InteropServices.UnmanagedFunctionPointer (System.Runtime.InteropServices.CallingConvention.Cdecl)]
		public delegate int sfloader_callback_close (IntPtr handle);

		/* Function prototypes */

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle new_fluid_settings ();

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_settings_get_type (FluidSynthSafeHandle settings, string name);

		/// <summary>
		/// getnum, getint and dupstr report success through FluidError and deliver the value
		/// through the out parameter.
		/// </summary>
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidError fluid_settings_getnum (FluidSynthSafeHandle settings, string name, out double value);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidError fluid_settings_getint (FluidSynthSafeHandle settings, string name, out int value);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidError fluid_settings_dupstr (FluidSynthSafeHandle settings, string name, out string value);

		/// <summary>
		/// These delete functions are what frees native objects, since the safe handle does not. A
		/// handle passed here still reports itself as valid afterwards, so it must not be used
		/// again.
		/// </summary>
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int delete_fluid_audio_driver (FluidSynthSafeHandle driver);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int delete_fluid_synth (FluidSynthSafeHandle synth);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int delete_fluid_settings (FluidSynthSafeHandle settings);

		/* Synthesizer functions. seealso fluid_synth.h */

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle new_fluid_synth (FluidSynthSafeHandle settings);

		/// <summary>
		/// The driver is built from both the settings and the synth, so both must still be alive
		/// when it is created.
		/// </summary>
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle new_fluid_audio_driver (FluidSynthSafeHandle settings, FluidSynthSafeHandle synth);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static void fluid_synth_add_sfloader (FluidSynthSafeHandle synth, FluidSynthSafeHandle soundfontloader);


		/// <summary>
		/// reset_presets is an int flag, as in the C API. On success fluidsynth returns the loaded
		/// soundfont's id, which is the id that fluid_synth_get_sfont_by_id takes.
		/// </summary>
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_sfload (
				FluidSynthSafeHandle synth, 
				string filename,
				int reset_presets);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_sfcount (FluidSynthSafeHandle synth);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_count_midi_channels (FluidSynthSafeHandle synth);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_get_polyphony (FluidSynthSafeHandle synth);


		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static void fluid_synth_bank_select (FluidSynthSafeHandle synth, int chan, int bank);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static void fluid_synth_program_change (FluidSynthSafeHandle synth, int chan, int prog);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle fluid_synth_get_sfont_by_id (FluidSynthSafeHandle synth, int id);


		/* Note on/off */
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_noteon (FluidSynthSafeHandle synth, int chan, int key, int vel);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_noteoff (FluidSynthSafeHandle synth, int chan, int key);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_synth_cc (FluidSynthSafeHandle synth, int chan, int ctrl, int val);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidError fluid_synth_activate_key_tuning ( FluidSynthSafeHandle synth, int bank, int prog,
				string name, double[] pitch, int apply);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidError fluid_synth_activate_tuning ( FluidSynthSafeHandle synth, int chan, int bank, int prog, int apply);

		/*
		 * fluid_sfloader_t
		 */
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle new_fluid_defsfloader (FluidSynthSafeHandle settings);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static void delete_fluid_sfloader ( FluidSynthSafeHandle soundfontloader);


		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int fluid_sfloader_set_callbacks ( 
				FluidSynthSafeHandle soundfontloader, 
				sfloader_callback_open open, 
				sfloader_callback_read read,
				sfloader_callback_seek seek,
				sfloader_callback_tell tell,
				sfloader_callback_close close);

		/// <summary>
		/// The iteration state lives inside the native soundfont. iteration_start rewinds it, and
		/// iteration_next returns the next preset or a zero handle at the end, which
		/// SoundFontPresets.MoveNext sees as IsInvalid.
		/// </summary>
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle fluid_sfont_iteration_next(FluidSynthSafeHandle soundfont);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static FluidSynthSafeHandle fluid_sfont_iteration_start(FluidSynthSafeHandle soundfont);

		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY)]
		internal extern static int delete_fluid_sfont (FluidSynthSafeHandle soundfont);


		/// <summary>
		/// The name is returned as IntPtr rather than string, so the marshaller neither copies nor
		/// frees the native buffer.
		/// </summary>
		[System.Runtime.InteropServices.DllImport (FLUIDSYNTH_ASSEMBLY, EntryPoint = "fluid_preset_get_name")]
		private extern static IntPtr fluid_preset_get_name_ptr (FluidSynthSafeHandle preset);

		internal static string fluid_preset_get_name (FluidSynthSafeHandle preset)
		{
			// PtrToStringAnsi copies the name into a managed string and returns null for a zero
			// pointer.
			return System.Runtime.InteropServices.Marshal.PtrToStringAnsi (fluid_preset_get_name_ptr (preset));
		}

	}
}
