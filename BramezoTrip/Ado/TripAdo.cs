/*
 * Holds one shared static name-to-number table, null until some code assigns it.
 */
using System.Collections.Generic;

namespace Bramezo.Trip.Ado
{
	class TripAdo
	{
		internal static Dictionary<string, int> TripSBTypes;

	}
}
