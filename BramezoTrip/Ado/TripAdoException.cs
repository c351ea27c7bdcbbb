using System.Data.Common;

namespace Bramezo.Trip.Ado
{
	/// <summary>
	/// Raised by the provider when a request to TRIP fails.
	/// </summary>
	public class TripAdoException : DbException
	{
		public TripAdoException(string message) : base(message)
		{
		}
	}
}
