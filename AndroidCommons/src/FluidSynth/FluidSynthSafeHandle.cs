/*
 * Wraps native fluidsynth pointers and treats zero and -1 as invalid. Releasing frees nothing, so
 * objects are freed through DllWrapper's delete functions.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace AndroidCommons.FluidSynth
{
	class FluidSynthSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public FluidSynthSafeHandle() : base(true)
		{

		}

		public IntPtr Ptr {
			get {
				return base.handle;
			}
		}

		protected override bool ReleaseHandle()
		{
			return true;
		}
	}
	}
