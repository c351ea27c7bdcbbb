using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Bramezo.Trip.Ado;
using Bramezo.Trip.Ado.Sql;
using Xunit;

namespace BramezoTrip.Tests
{
	public class CommandTests : IDisposable
	{
		TripSqlConnection m_conn = Agent.Open();

		public void Dispose()
		{
			m_conn.Close();
		}

		[Fact]
		public void AReaderFetchesEveryBlockInOrderWithNulls()
		{
			string t = Agent.Table(m_conn, "id INTEGER, name VARCHAR(20)");
			for (int i = 1; i <= 7; i++)
				Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (" + i + ", " + (i == 5 ? "NULL" : "'n" + i + "'") + ")");

			List<string> rows = new List<string>();
			using (DbDataReader reader = new TripSqlCommand("SELECT id, name FROM " + t + " ORDER BY id", m_conn).ExecuteReader())
			{
				Assert.Equal(1, reader.GetOrdinal("NAME"));
				while (reader.Read())
					rows.Add(reader.GetInt32(0) + "=" + (reader.IsDBNull(1) ? "null" : reader.GetString(1)));
			}
			Assert.Equal(new[] { "1=n1", "2=n2", "3=n3", "4=n4", "5=null", "6=n6", "7=n7" }, rows);
		}

		[Fact]
		public void NonQueryReturnsTheAffectedCount()
		{
			string t = Agent.Table(m_conn, "id INTEGER");
			Assert.Equal(1, Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (1)"));
			Agent.Run(m_conn, "INSERT INTO " + t + " SELECT id + 1 FROM " + t);
			Assert.Equal(2, Agent.Run(m_conn, "UPDATE " + t + " SET id = id * 10"));
		}

		[Fact]
		public void ScalarFetchesLongValuesByKey()
		{
			string t = Agent.Table(m_conn, "txt LONG VARCHAR, bin LONG VARBINARY");
			string text = new string('x', 5000) + "é";
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES ('" + text + "', x'00FF10')");
			Assert.Equal(text, new TripSqlCommand("SELECT txt FROM " + t, m_conn).ExecuteScalar());
			Assert.Equal(new byte[] { 0, 255, 16 }, new TripSqlCommand("SELECT bin FROM " + t, m_conn).ExecuteScalar());
		}

		[Fact]
		public void ParametersAreReplacedAndQuoted()
		{
			TripSqlCommand cmd = new TripSqlCommand("SELECT @text, typeof(?), @none, typeof(@num)", m_conn);
			cmd.Parameters.Add(new TripSqlParameter("text", "it's"));
			TripSqlParameter num = new TripSqlParameter("@num", "12.5");
			num.DbType = DbType.Double;
			cmd.Parameters.Add(num);
			cmd.Parameters.Add(new TripSqlParameter("@none", DBNull.Value));
			cmd.Parameters.Add(new TripSqlParameter("other", (object)7));
			using (DbDataReader reader = cmd.ExecuteReader())
			{
				Assert.True(reader.Read());
				Assert.Equal("it's", reader.GetValue(0));
				Assert.Equal("integer", reader.GetValue(1));
				Assert.True(reader.IsDBNull(2));
				Assert.Equal("real", reader.GetValue(3));
			}

			TripSqlCommand missing = new TripSqlCommand("SELECT 1", m_conn);
			missing.Parameters.Add(new TripSqlParameter("id", (object)1));
			TripAdoException ex = Assert.Throws<TripAdoException>(() => missing.ExecuteNonQuery());
			Assert.Contains("Parameter markers not found for all parameters (param=@id", ex.Message);
		}

		[Fact]
		public void BadSqlFailsWithTheEnginesMessage()
		{
			TripAdoException ex = Assert.Throws<TripAdoException>(() => Agent.Run(m_conn, "SELEKT 1"));
			Assert.Contains("syntax error", ex.Message);
		}

		[Fact]
		public void RowTextTurnsIntoTheColumnTypes()
		{
			string t = Agent.Table(m_conn, "i INTEGER, n NUMERIC, d DATE, tm TIME, s VARCHAR(10)");
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (42, 2.5, '2021-03-04', '05:06:07', '8')");
			using (DbDataReader reader = new TripSqlCommand("SELECT * FROM " + t, m_conn).ExecuteReader())
			{
				Assert.True(reader.Read());
				Assert.Equal(42, reader.GetValue(0));
				Assert.Equal(2.5, reader.GetValue(1));
				Assert.Equal(new DateTime(2021, 3, 4), reader.GetValue(2));
				Assert.Equal(new TimeSpan(5, 6, 7), reader.GetDateTime(3).TimeOfDay);
				Assert.Equal("8", reader.GetValue(4));
				Assert.Equal(typeof(DateTime), reader.GetFieldType(3));
			}
		}

		[Fact]
		public void UnicodeSessionsUseUtf8AndOthersTheEnginesEncoding()
		{
			string t = Agent.Table(m_conn, "s VARCHAR(20)");
			Assert.Equal(1252, m_conn.GetEncoding().CodePage);
			using (TripSqlConnection unicode = Agent.Open(";Unicode=true"))
			{
				Assert.Equal(65001, unicode.GetEncoding().CodePage);
				Agent.Run(unicode, "INSERT INTO " + t + " VALUES ('Ærø 日本')");
				Assert.Equal("Ærø 日本", new TripSqlCommand("SELECT s FROM " + t, unicode).ExecuteScalar());
			}
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES ('日本')");
			Assert.Equal(1, new TripSqlCommand("SELECT COUNT(*) FROM " + t + " WHERE s = '??'", m_conn).ExecuteScalar());
		}
	}
}
