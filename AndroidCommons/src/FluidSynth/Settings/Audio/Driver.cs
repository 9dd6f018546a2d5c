/*
 * Audio driver choices for the synthesiser; because Unknown is 0, a default-initialised Driver
 * value reads as Unknown.
 */
namespace AndroidCommons.FluidSynth.Settings.Audio
{
    public enum Driver
    {
        Unknown = 0,
        Alsa = 1,
        Coreaudio = 2,
        Dart = 3,
        Dsound = 4,
        File = 5,
        Jack = 6,
        Oboe = 7,
        Opensles = 8,
        Oss = 9,
        Portaudio = 10,
        Pulseaudio = 11,
        Sdl2 = 12,
        Sndman = 13,
        Waveout = 14
    }
}
