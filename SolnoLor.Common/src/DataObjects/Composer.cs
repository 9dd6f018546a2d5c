/*
 * Holds a composer's name parts; ToString joins only the non-empty parts with single spaces, so a
 * missing middle name leaves no double space.
 */
using System.Linq;

namespace SolnoLor.Common.DataObjects
{
	public class Composer
	{
		public string First { get; set; }

		public string Middle { get; set; }

		public string Last { get; set; }

		public override string ToString()
		{
			return string.Join(" ", new[] { First, Middle, Last }.Where(s => !string.IsNullOrEmpty(s)));
		}
	}
}
