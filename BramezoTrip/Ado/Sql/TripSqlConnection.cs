/*
 * Holds one session with the agent. Every setting is read from the connection string builder. Open
 * starts the session through a Toolkit, then builds the TripSqlApi and the text encoding that
 * commands, readers and transactions take from the internal helpers. The state field gates the
 * rest: Database asks for a base only while Open, and Close stops the session only once, so a
 * second Close, or a Dispose after Close, does nothing.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;

using Bramezo.Trip.Ado;
using Bramezo.Trip.Net;
using Bramezo.Trip.Sqlengine.Api;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// A session with the TRIP agent (TBAGENT), opened with START_TRIP and closed with STOP_TRIP.
	/// </summary>
	public sealed class TripSqlConnection : DbConnection
	{
		/// <summary>
		/// A key missing from the string takes the builder's default, e.g. a 60-second Timeout or a
		/// Block Size of 100.
		/// </summary>
		private TripSqlConnectionStringBuilder	m_settings = new TripSqlConnectionStringBuilder();
		private ConnectionState		m_state = ConnectionState.Closed;
		/// <summary>
		/// The Toolkit, api and encoding stay null until Open succeeds, and the internal helpers
		/// hand them out as they are.
		/// </summary>
		private Toolkit				m_toolkit = null;
		private TripSqlApi			m_api = null;
		private Encoding			m_encoding = null;

		#region Constructors

		public TripSqlConnection()
		{
		}

		public TripSqlConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		#endregion

		#region DbConnection Members

		public override string ConnectionString
		{
			get { return m_settings.ConnectionString; }
			set { m_settings.ConnectionString = value; }
		}

		public override int ConnectionTimeout
		{
			get { return m_settings.Timeout; }
		}

		/// <summary>
		/// The current base of the session.
		/// </summary>
		public override string Database
		{
			get {
				string strValue = "";
				int numValue;
				if (m_state == ConnectionState.Open)
					m_toolkit.TdbSessionInfo(ESessionInfoType.SESSIONINFO_CURRENTBASE, out strValue, out numValue);
				return strValue;
			}
		}

		public override string DataSource
		{
			get { return m_settings.DataSource; }
		}

		public override string ServerVersion
		{
			get {
				string version;
				m_toolkit.TdbVersion(out version);
				return version;
			}
		}

		public override ConnectionState State
		{
			get { return m_state; }
		}

		public override void Open()
		{
			m_toolkit = new Toolkit();
			int status = m_toolkit.TdbStartTrip(m_settings.DataSource, m_settings.Port, m_settings.UserID,
				m_settings.Password, (ECCLLanguage)m_settings.Language, m_settings.IniFile,
				m_settings.Timeout, m_settings.Unicode);
			// An odd status means success. On an even one the Toolkit is closed and its status
			// text is thrown, and the state stays Closed.
			if ((status & 1) != 1)
			{
				m_toolkit.Close();
				throw new TripAdoException(m_toolkit.StatusText);
			}

			m_state = ConnectionState.Open;
			m_api = new TripSqlApi(this, m_toolkit);
			// Unicode sessions use UTF-8; otherwise the engine reports its own encoding, and that
			// is what GetEncoding returns from then on.
			if (m_toolkit.UseUnicode)
				m_encoding = Encoding.UTF8;
			else
				m_encoding = Encoding.GetEncoding(m_api.GetEncoding());
		}

		public override void Close()
		{
			if (m_state == ConnectionState.Open)
			{
				// State changes before TdbStopTrip, so a failure while stopping still leaves the
				// connection marked Closed.
				m_state = ConnectionState.Closed;
				m_toolkit.TdbStopTrip();
			}
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			// The new transaction sends BEGIN TRANSACTION as it is made.
			return new TripSqlTransaction(this, isolationLevel);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new TripSqlCommand("", this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Close();
			base.Dispose(disposing);
		}

		#endregion

		#region Internal helper methods

		internal TripSqlApi Api
		{
			get { return m_api; }
		}

		internal TripDateForm GetDateForm()
		{
			return m_toolkit.GetDateForm();
		}

		internal Encoding GetEncoding()
		{
			return m_encoding;
		}

		internal int GetBlockSize()
		{
			return m_settings.BlockSize;
		}

		#endregion
	}
}
