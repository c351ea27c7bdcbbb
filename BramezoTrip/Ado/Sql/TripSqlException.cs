namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// A fault reported by the TRIPsql engine.
	/// </summary>
	public sealed class TripSqlException : TripAdoException
	{
		public TripSqlException(int code, string context, string source, string text) : base(text)
		{
			HResult = code;
			Source = source;
			Data["context"] = context;
		}
	}
}
