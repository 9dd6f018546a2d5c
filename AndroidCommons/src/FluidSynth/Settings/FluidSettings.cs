/*
 * Wraps a native FluidSynth settings object that is created in the constructor and deleted on
 * Dispose unless its handle is invalid. Each property reads one value by its FluidSynth setting
 * name.
 */
using System;

using AndroidCommons.FluidSynth.Settings.Audio;

namespace AndroidCommons.FluidSynth.Settings
{
    public class FluidSettings : IDisposable
    {
        internal FluidSynthSafeHandle NativeSettings { get; }

        public FluidSettings()
        {
            NativeSettings = DllWrapper.new_fluid_settings();
        }

        public double SampleRate
        {
            get
            {
                double value;
                // The return code is ignored, so a failed lookup returns whatever the native call
                // left in the out value.
                DllWrapper.fluid_settings_getnum(NativeSettings, "synth.sample-rate", out value);
                return value;
            }
        }

        public double PeriodSize
        {
            get
            {
                int value;
                // The integer setting is widened to double for the property's type.
                DllWrapper.fluid_settings_getint(NativeSettings, "audio.period-size", out value);
                return value;
            }
        }

        public double Periods
        {
            get
            {
                int value;
                DllWrapper.fluid_settings_getint(NativeSettings, "audio.periods", out value);
                return value;
            }
        }

        public Driver Driver
        {
            get
            {
                string value;
                var res = DllWrapper.fluid_settings_dupstr(NativeSettings, "audio.driver", out value);
                Driver driver;
                // The driver name is matched to Driver without regard to case. A native error or a
                // name with no matching member gives Driver.Unknown.
                if(res == (int)FluidError.FLUID_OK && Enum.TryParse(value, true, out driver))
                {
                    return driver;
                }
                return Driver.Unknown;
            }
        }

        public void Dispose()
        {
            if (!NativeSettings.IsInvalid)
            {
                DllWrapper.delete_fluid_settings(NativeSettings);
            }
        }
    }
}
