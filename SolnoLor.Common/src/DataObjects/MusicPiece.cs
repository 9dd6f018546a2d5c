/*
 * Describes a catalogue piece as read from JSON: its id, title, numeric category, list of
 * composers, and creation and update times.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SolnoLor.Common.Json;

namespace SolnoLor.Common.DataObjects
{
	public class MusicPiece
	{
		public String Id { get; set; }

		public string Title { get; set; }

		[JsonConverter(typeof(SingleOrArrayConverter<Composer>))]
		public IList<Composer> Composer { get; set; }

		public int Category { get; set; }

		public DateTime CreatedAt { get; set; }

		public DateTime UpdatedAt { get; set; }
	}
}
