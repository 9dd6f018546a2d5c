/*
 * Describes how an instrument produces sound: how it is excited and sustained, whether it can play
 * vibrato and portamento, how many tones it can sound at once, and its spectra. The constructor
 * takes the polyphony and the key range from parameters, and the ToneRange setter keeps the lowest
 * and highest frequencies in step with the pitches of the range.
 */
using SolnoLor.Common.Parametrization;

namespace SolnoLor.Common.DataObjects
{
	public class InstrumentAudioCharacteristics
	{
		public ExcitationType Excitation = ExcitationType.BlowOrBow;
		public SustainType Sustain = SustainType.MusicianDependent;
		public bool CapableOfVibrato = true;
		public bool CapableOfPortamento = true;
		public int MaxNumberOfConcurrentTones = 100;
		public float[] OvertoneSpectrum = new float[] { 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
		public float[] ResonanceSpectrum;

		private float lowestToneFrequency = 0;//starting value before setting the toneRange is zero, meaning that all pitches go
		private float highestToneFrequency = 22000;
		private ToneRange toneRange;

		public InstrumentAudioCharacteristics(Parameters parameters)
		{
			MaxNumberOfConcurrentTones = parameters.MaxPolyphonTones.Value;
			// The lowest and highest keys are turned into frequencies and then into pitches to
			// build the range, and the setter derives the frequency bounds from it.
			this.ToneRange = new ToneRange(Pitch.getPitch(Pitch.calcFrequency(parameters.LowestKey.Value)), Pitch.getPitch(Pitch.calcFrequency(parameters.HighestKey.Value)));
		}

		public ToneRange ToneRange
		{
			get
			{
				return toneRange;
			}
			set
			{
				// The frequency fields have no setters of their own, so assigning ToneRange is the
				// only way to change them.
				toneRange = value;
				lowestToneFrequency = Pitch.calcFrequency(toneRange.Low);
				highestToneFrequency = Pitch.calcFrequency(toneRange.High);
			}
		}

		public float LowestToneFrequency
		{
			get
			{
				return lowestToneFrequency;
			}
		}

		public float HighestToneFrequency
		{
			get
			{
				return highestToneFrequency;
			}
		}
	}
}
