/*
 * Tests the data-set side of the provider: a data adapter whose command builder writes changes
 * back, transactions on the shared connection, and creating each object through the registered
 * DbProviderFactory.
 */
using System;
using System.Data;
using System.Data.Common;
using Bramezo.Trip.Ado.Sql;
using Xunit;

namespace BramezoTrip.Tests
{
	public class DataSetTests : IDisposable
	{
		TripSqlConnection m_conn = Agent.Open();

		public void Dispose()
		{
			m_conn.Close();
		}

		object Scalar(string sql)
		{
			return new TripSqlCommand(sql, m_conn).ExecuteScalar();
		}

		[Fact]
		public void AdapterFillsAndTheBuilderWritesChangesBack()
		{
			string t = Agent.Table(m_conn, "id INTEGER PRIMARY KEY, name VARCHAR(20), note VARCHAR(20)");
			for (int i = 1; i <= 4; i++)
				Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (" + i + ", 'n" + i + "', NULL)");

			TripSqlDataAdapter adapter = new TripSqlDataAdapter("SELECT id, name, note FROM " + t, m_conn);
			// Constructing the builder on the adapter is all the wiring Update needs here; the
			// builder object itself is not kept.
			new TripSqlCommandBuilder(adapter);
			DataSet ds = new DataSet();
			Assert.Equal(4, adapter.Fill(ds));
			DataTable table = ds.Tables[0];

			table.Rows.Add(10, "new", "x");
			table.Rows[1]["name"] = "changed";
			table.Rows[2].Delete();
			// One added, one changed and one deleted row (Rows[2] is id 3) make 3.
			Assert.Equal(3, adapter.Update(ds));

			Assert.Equal("changed", Scalar("SELECT name FROM " + t + " WHERE id = 2"));
			Assert.Equal("new", Scalar("SELECT name FROM " + t + " WHERE id = 10"));
			Assert.Equal(0, Scalar("SELECT COUNT(*) FROM " + t + " WHERE id = 3"));
		}

		[Fact]
		public void RollbackUndoesAndCommitKeeps()
		{
			string t = Agent.Table(m_conn, "id INTEGER");
			DbTransaction txn = m_conn.BeginTransaction();
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (1)");
			// Row 1 is rolled back and row 2 committed, so the sum is 2.
			txn.Rollback();
			txn = m_conn.BeginTransaction();
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (2)");
			txn.Commit();
			Assert.Equal(2, Scalar("SELECT SUM(id) FROM " + t));
		}

		[Fact]
		public void TheRegisteredFactoryCreatesWorkingObjects()
		{
			DbProviderFactory factory = DbProviderFactories.GetFactory("Bramezo.Trip.Ado.Sql");
			Assert.Same(TripSqlProviderFactory.Instance, factory);
			using (DbConnection conn = factory.CreateConnection())
			{
				DbConnectionStringBuilder csb = factory.CreateConnectionStringBuilder();
				csb.ConnectionString = Agent.ConnectionString();
				conn.ConnectionString = csb.ConnectionString;
				conn.Open();
				DbCommand cmd = factory.CreateCommand();
				cmd.Connection = conn;
				// The ? marker takes the parameter x, so 21 * 2 gives 42.
				cmd.CommandText = "SELECT ? * 2";
				DbParameter p = factory.CreateParameter();
				p.ParameterName = "x";
				p.Value = 21;
				cmd.Parameters.Add(p);
				Assert.Equal(42, cmd.ExecuteScalar());
			}
			Assert.IsType<TripSqlDataAdapter>(factory.CreateDataAdapter());
			Assert.IsType<TripSqlCommandBuilder>(factory.CreateCommandBuilder());
		}
	}
}
