/*
 * Supplies Android implementations of the factory interface: an FFT, an audio input, a recorder
 * chosen by OS version that writes under the app files path, and the names of Android's audio
 * sources. The constructor and Dispose do nothing, so the factory holds no state.
 */
using Android.Content;
using Android.OS;
using AndroidCommons.Core;
using SolnoLor.Common.Algorithms.SignalProcessing;
using SolnoLor.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AndroidCommons.Audio
{
    public class AndroidSolnoLorFactory : ISolnoLorFactory, IDisposable
    {
        public AndroidSolnoLorFactory(Context context)
        {
        }

        public IFourierTransform constructFourierTransform(int sampleSize)
        {
            return new LomontFFT(sampleSize);
        }

        public IAudioSource createAudioInput(string name, uint chunkSize, uint samplingFrequency)
        {
            // Arguments go in reverse order to this method's parameters, with sampling frequency
            // first and chunk size second; name is ignored.
            return new AndroidAudioInput((int)samplingFrequency, (int)chunkSize);
        }

        public IAudioRecorder createAudioOutput(int samplesPerSecond, short bitsPerSample, short channels)
        {
            // API level 21 (Lollipop) and above get AndroidAudioRecorder; older devices get the
            // pre-Lollipop recorder with the same arguments.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                return new AndroidAudioRecorder(AndroidCore.FilesPath, samplesPerSecond, bitsPerSample, channels);
            }
            else
            {
                return new AndroidAudioRecorderPreLollipop(AndroidCore.FilesPath, samplesPerSecond, bitsPerSample, channels);
            }
        }

        public List<string> getAvailableAudioInputs()
        {
            // Lists the member names of Android's AudioSource enum rather than probing the device.
            return Enum.GetValues(typeof(Android.Media.AudioSource)).Cast<object>().Select(value => value.ToString()).ToList<string>();
        }

        public void Dispose()
        {
        }
    }
}
