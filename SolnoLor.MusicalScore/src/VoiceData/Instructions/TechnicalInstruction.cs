/*
 * Holds one technical marking as a type tag plus a free-text value.
 */
namespace SolnoLor.MusicalScore.VoiceData.Instructions {

	public class TechnicalInstruction {

		public TechnicalInstructionType Type;
		public string Value;

	}
}
