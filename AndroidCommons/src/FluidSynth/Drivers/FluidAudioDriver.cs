/*
 * Owns a native FluidSynth audio driver, which plays the synth's output, created from the given
 * settings and synth, and deletes it on Dispose unless the handle is invalid.
 */
using System;

using AndroidCommons.FluidSynth.Settings;
using AndroidCommons.FluidSynth.Synth;

namespace AndroidCommons.FluidSynth.Drivers
{
    public class FluidAudioDriver : IDisposable
    {
        FluidSynthSafeHandle _nativeDriver;

        public FluidAudioDriver(FluidSettings settings, Synth.FluidSynth synth)
        {
            _nativeDriver = DllWrapper.new_fluid_audio_driver(settings.NativeSettings, synth.NativeSynth);
        }

        public void Dispose()
        {
            if (!_nativeDriver.IsInvalid)
            {
                DllWrapper.delete_fluid_audio_driver(_nativeDriver);
            }
        }
    }
}
