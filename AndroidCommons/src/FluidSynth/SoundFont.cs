/*
 * SoundFont fetches a loaded native soundfont from a synth by id and exposes its presets through
 * SoundFontPresets. SoundFontPresets is both the enumerable and its own enumerator, and it walks
 * the presets with the native iteration cursor, rewinding it on construction and on Reset.
 */
using System;
using System.Collections;
using AndroidCommons.FluidSynth.Synth;

namespace AndroidCommons.FluidSynth
{
	public class SoundFontPresets : IEnumerable, IEnumerator
	{
		private SoundFont _soundFont;
		private FluidSynthSafeHandle _NativePreset;

		public SoundFontPresets (SoundFont soundfont)
		{
			_soundFont = soundfont;
			// reset iterator
			DllWrapper.fluid_sfont_iteration_start (_soundFont.NativeSoundFont);
		}
			
		public string Name {
			get {
				if (!_NativePreset.IsInvalid) {
					return DllWrapper.fluid_preset_get_name (_NativePreset);
				} else {
					return "";
				}
			}
		}

		public object Current {
			get {
				return this;
			}
		}

		/// <summary>
		/// Returning this means every foreach shares one object and one native cursor, so
		/// enumerating again needs Reset first.
		/// </summary>
		public IEnumerator GetEnumerator ()
		{
			return this;
		}

		public bool MoveNext ()
		{
			FluidSynthSafeHandle ptr = DllWrapper.fluid_sfont_iteration_next (_soundFont.NativeSoundFont);

			// At the end of iteration the previous preset stays current, so Name keeps returning
			// that preset's name.
			if (!ptr.IsInvalid) {
				_NativePreset = ptr;
				return true;
			} else {
				return false;
			}
		}

		public void Reset ()
		{
			// reset iterator
			DllWrapper.fluid_sfont_iteration_start (_soundFont.NativeSoundFont);
		}
	}

	public class SoundFont : IDisposable
	{
		AndroidCommons.FluidSynth.Synth.FluidSynth _synth;
		int _id;

	    internal FluidSynthSafeHandle NativeSoundFont;

		public SoundFontPresets PresetsList { get; }

		public SoundFont (AndroidCommons.FluidSynth.Synth.FluidSynth synth, int id)
		{
			_synth = synth;
			_id = id;
			NativeSoundFont = DllWrapper.fluid_synth_get_sfont_by_id (_synth.NativeSynth, _id);
			PresetsList = new SoundFontPresets (this);
		}

		/*
		 * Call before FluidSynth effectively frees synth.
		 */
		public void Dispose()
		{
			// This call frees the native soundfont explicitly, because the safe handle frees
			// nothing.
			DllWrapper.delete_fluid_sfont (this.NativeSoundFont);
		}
	}
}
