using System;
using System.Data.Common;

using Bramezo.Trip.Ado;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// The keys of a TRIPsql connection string; a missing key reads as its default.
	/// </summary>
	public sealed class TripSqlConnectionStringBuilder : DbConnectionStringBuilder
	{
		public TripSqlConnectionStringBuilder()
		{
		}

		public TripSqlConnectionStringBuilder(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string DataSource
		{
			get { return GetString("Data Source", ""); }
		}

		/// <summary>
		/// 0 lets the Toolkit use the default TBAGENT port.
		/// </summary>
		public int Port
		{
			get { return GetInt("Port", 0); }
		}

		public string UserID
		{
			get { return GetString("User ID", ""); }
		}

		public string Password
		{
			get { return GetString("Password", ""); }
		}

		/// <summary>
		/// Numeric TRIP language code; 0 is the server default.
		/// </summary>
		public int Language
		{
			get { return GetInt("Language", 0); }
		}

		public string IniFile
		{
			get { return GetString("Ini File", ""); }
		}

		/// <summary>
		/// Seconds to wait for the TBAGENT process.
		/// </summary>
		public int Timeout
		{
			get { return GetInt("Timeout", 60); }
		}

		public bool Unicode
		{
			get { return ContainsKey("Unicode") && TripAdoConvert.ToBoolean(this["Unicode"]); }
		}

		/// <summary>
		/// Rows fetched in one block.
		/// </summary>
		public int BlockSize
		{
			get { return GetInt("Block Size", 100); }
		}

		private string GetString(string key, string defaultValue)
		{
			object value;
			return TryGetValue(key, out value) ? value.ToString() : defaultValue;
		}

		private int GetInt(string key, int defaultValue)
		{
			object value;
			return TryGetValue(key, out value) ? Convert.ToInt32(value) : defaultValue;
		}
	}
}
