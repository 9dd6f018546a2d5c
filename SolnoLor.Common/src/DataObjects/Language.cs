/*
 * Pairs one of four language kinds (German, French, Italian or English) with a name.
 */
using System;
namespace SolnoLor.Common.DataObjects
{
	public class Language
	{
		public Language(LanguageType type, String name)
		{
			this.type = type;
			this.name = name;
			Type = (int)type;
			Name = name;
		}

		public enum LanguageType
		{
			GERMAN, FRENCH, ITALIAN, ENGLISH
		}

		LanguageType type;

		public int Type
		{
			get;
			set;
		}

		string name;

		public string Name
		{
			get;
			set;
		}
	}
}
