/*
 * Makes the engine's own transaction statements into a DbTransaction. Each statement runs as a new
 * TripSqlCommand on the same connection, tied to this transaction. The isolation level is only
 * stored and reported back; no statement sends it to the engine.
 */
using System.Data;
using System.Data.Common;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// A transaction of the TRIPsql engine; begin, commit and rollback are sent as SQL.
	/// </summary>
	public sealed class TripSqlTransaction : DbTransaction
	{
		private TripSqlConnection	m_connection;
		private IsolationLevel		m_isolationLevel;

		internal TripSqlTransaction(TripSqlConnection connection, IsolationLevel isolationLevel)
		{
			m_connection = connection;
			m_isolationLevel = isolationLevel;
			Execute("BEGIN TRANSACTION");
		}

		public override void Commit()
		{
			Execute("COMMIT");
		}

		public override void Rollback()
		{
			Execute("ROLLBACK");
		}

		protected override DbConnection DbConnection
		{
			get { return m_connection; }
		}

		public override IsolationLevel IsolationLevel
		{
			get { return m_isolationLevel; }
		}

		private void Execute(string sql)
		{
			new TripSqlCommand(sql, m_connection, this).ExecuteNonQuery();
		}
	}
}
