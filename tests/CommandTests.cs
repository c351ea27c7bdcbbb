/*
 * Exercises TripSqlCommand against the agent that Agent starts: readers, scalars and non-queries,
 * parameter substitution, culture-independent value forms, result parsing, engine errors and
 * session encodings. xUnit builds a new instance for each test, so each test gets a fresh m_conn
 * that Dispose closes. Most tests create their own table through Agent.Table, so they share no
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Threading;
using Bramezo.Trip.Ado;
using Bramezo.Trip.Ado.Sql;
using Bramezo.Trip.Net;
using Bramezo.Trip.Sqlengine.Api;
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
			// Seven rows are more than the Block Size of 3 in Agent.ConnectionString, so the
			// reader has to fetch past the first block. Row 5 gets NULL so that IsDBNull is
			// checked partway through.
			for (int i = 1; i <= 7; i++)
				Agent.Run(m_conn, "INSERT INTO " + t + " VALUES (" + i + ", " + (i == 5 ? "NULL" : "'n" + i + "'") + ")");

			List<string> rows = new List<string>();
			using (DbDataReader reader = new TripSqlCommand("SELECT id, name FROM " + t + " ORDER BY id", m_conn).ExecuteReader())
			{
				// The column was declared as name, yet the upper-case lookup must still find
				// ordinal 1.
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
			// Copies every row with id + 1, so the table goes from one row (1) to two (1, 2), and
			// the UPDATE below counts 2.
			Agent.Run(m_conn, "INSERT INTO " + t + " SELECT id + 1 FROM " + t);
			Assert.Equal(2, Agent.Run(m_conn, "UPDATE " + t + " SET id = id * 10"));
		}

		[Fact]
		public void ScalarFetchesLongValuesByKey()
		{
			string t = Agent.Table(m_conn, "txt LONG VARCHAR, bin LONG VARBINARY");
			// 5000 characters check that a long value comes back whole, and the trailing é checks
			// that a non-ASCII character survives the 1252 session encoding.
			string text = new string('x', 5000) + "é";
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES ('" + text + "', x'00FF10')");
			Assert.Equal(text, new TripSqlCommand("SELECT txt FROM " + t, m_conn).ExecuteScalar());
			// The hex literal x'00FF10' must come back as the byte array 0, 255, 16, not as text.
			Assert.Equal(new byte[] { 0, 255, 16 }, new TripSqlCommand("SELECT bin FROM " + t, m_conn).ExecuteScalar());
		}

		[Fact]
		public void ParametersAreReplacedAndQuoted()
		{
			// Named markers match parameters whether or not the name carries @. The single ? takes
			// the parameter left over, other with 7, which is why typeof(?) yields integer.
			TripSqlCommand cmd = new TripSqlCommand("SELECT @text, typeof(?), @none, typeof(@num)", m_conn);
			cmd.Parameters.Add(new TripSqlParameter("text", "it's"));
			TripSqlParameter num = new TripSqlParameter("@num", "12.5");
			// The string 12.5 goes out as a number because of DbType.Double, so typeof reports
			// real.
			num.DbType = DbType.Double;
			cmd.Parameters.Add(num);
			cmd.Parameters.Add(new TripSqlParameter("@none", DBNull.Value));
			cmd.Parameters.Add(new TripSqlParameter("other", (object)7));
			using (DbDataReader reader = cmd.ExecuteReader())
			{
				Assert.True(reader.Read());
				// The apostrophe in it's has to be quoted for the value to round-trip.
				Assert.Equal("it's", reader.GetValue(0));
				Assert.Equal("integer", reader.GetValue(1));
				Assert.True(reader.IsDBNull(2));
				Assert.Equal("real", reader.GetValue(3));
			}

			// A value that holds markers stays one value, and @id is not found inside @id2.
			TripSqlCommand nested = new TripSqlCommand("SELECT @id2, @id, ?", m_conn);
			// Substituting @id must not rescan the value it inserts; otherwise the @id2 and ?
			// inside it would be replaced again.
			nested.Parameters.Add(new TripSqlParameter("id", "x @id2 ?"));
			nested.Parameters.Add(new TripSqlParameter("id2", "y"));
			nested.Parameters.Add(new TripSqlParameter("last", "z"));
			using (DbDataReader reader = nested.ExecuteReader())
			{
				Assert.True(reader.Read());
				Assert.Equal(new object[] { "y", "x @id2 ?", "z" }, new object[] { reader.GetValue(0), reader.GetValue(1), reader.GetValue(2) });
			}
			nested.CommandText = "SELECT 'new'";
			nested.Parameters.Clear();
			Assert.Equal("new", nested.ExecuteScalar());

			TripSqlCommand missing = new TripSqlCommand("SELECT 1", m_conn);
			// A parameter with no marker in the text is an error, and the message shows the name
			// with @ even though it was added as id.
			missing.Parameters.Add(new TripSqlParameter("id", (object)1));
			TripAdoException ex = Assert.Throws<TripAdoException>(() => missing.ExecuteNonQuery());
			Assert.Contains("Parameter markers not found for all parameters (param=@id", ex.Message);
		}

		[Fact]
		public void ParameterValuesTakeTheSessionsFormsWhateverTheCulture()
		{
			string t = Agent.Table(m_conn, "bin LONG VARBINARY");
			TripSqlCommand insert = new TripSqlCommand("INSERT INTO " + t + " VALUES (@bin)", m_conn);
			insert.Parameters.Add(new TripSqlParameter("bin", new byte[] { 0, 255 }));
			insert.ExecuteNonQuery();
			Assert.Equal(new byte[] { 0, 255 }, new TripSqlCommand("SELECT bin FROM " + t, m_conn).ExecuteScalar());

			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			// de-DE writes 2,5 and puts dots in dates, so the expected values below show that
			// parameters ignore the thread culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				DateTime when = new DateTime(2001, 2, 3, 4, 5, 6);
				TripSqlCommand cmd = new TripSqlCommand("SELECT @d, @dt, @t, @f, @b", m_conn);
				TripSqlParameter date = new TripSqlParameter("d", (object)when), time = new TripSqlParameter("t", (object)when);
				date.DbType = DbType.Date;
				time.DbType = DbType.Time;
				cmd.Parameters.Add(date);
				cmd.Parameters.Add(new TripSqlParameter("dt", DbType.DateTime) { Value = when });
				cmd.Parameters.Add(time);
				cmd.Parameters.Add(new TripSqlParameter("f", (object)2.5));
				cmd.Parameters.Add(new TripSqlParameter("b", DbType.Boolean) { Value = true });
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					Assert.True(reader.Read());
					// Date, DateTime and Time parameters come back in the text forms shown, the
					// double as 2.5 and true as 1.
					Assert.Equal(new object[] { "2001-02-03", "2001-02-03 04:05:06", "04:05:06", 2.5, 1 },
						new object[] { reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4) });
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void TheParserDecodesBase64CellsAndTypesAResultItStopsReadingEarly()
		{
			// The result document is built by hand with two columns, one row and both cells in
			// base64. The text cell is encoded with the connection's own encoding, so the parser
			// must decode it with that encoding.
			string xml = "<ResultSet><ResultSetMetaData columnCount='2' rowCount='1'>"
				+ "<ColumnMetaData ID='1' columnName='TXT' columnType='LONG VARCHAR'/><ColumnMetaData ID='2' columnName='BIN' columnType='LONG VARBINARY'/>"
				+ "</ResultSetMetaData><ResultSetData><Row rowNumber='1'>"
				+ "<Column ID='1' encoding='base64'><P>" + Convert.ToBase64String(m_conn.GetEncoding().GetBytes("ça va")) + "</P></Column>"
				+ "<Column ID='2' encoding='base64'><P>AP8Q</P></Column></Row></ResultSetData></ResultSet>";
			FilterData fd = new FilterData();
			fd.buffer = Encoding.UTF8.GetBytes(xml);
			fd.buffer_length = fd.buffer.Length;
			// The parser takes its input as a FilterData buffer plus its length, wrapped by
			// TripSqlResult.CreateInstance; rs is indexed [row, column].
			TripSqlResultSet rs = new ResultParser(m_conn, "SELECT", TripSqlResult.CreateInstance(new Toolkit(), fd), CommandBehavior.Default).ResultSet;
			Assert.Equal("ça va", rs[0, 0]);
			Assert.Equal(new byte[] { 0, 255, 16 }, rs[0, 1]);

			// With SchemaOnly or SingleRow, a real SELECT must still be typed as a result set.
			foreach (CommandBehavior behavior in new[] { CommandBehavior.SchemaOnly, CommandBehavior.SingleRow })
				Assert.Equal(ResultParser.EResultType.RST_RESULTSET, new ResultParser(m_conn, "SELECT 1", m_conn.Api.ExecSQL("SELECT 1"), behavior).ResultType);
		}

		[Fact]
		public void BadSqlFailsWithTheEnginesMessage()
		{
			// The misspelled keyword makes the engine fail, and the engine's own wording must
			// reach the TripAdoException.
			TripAdoException ex = Assert.Throws<TripAdoException>(() => Agent.Run(m_conn, "SELEKT 1"));
			Assert.Contains("syntax error", ex.Message);

			// A table description is asked of the agent, whose refusal comes back.
			TripSqlResult desc = m_conn.Api.GetTableDescription("person");
			Assert.False(desc.Succeeded);
			Assert.Contains("sqlgettabledesc", desc.ReturnMsg);
		}

		[Fact]
		public void RowTextTurnsIntoTheColumnTypes()
		{
			// Each cell is converted by its column type: INTEGER to int, NUMERIC to double, DATE
			// and TIME to DateTime. VARCHAR stays a string even when it looks numeric.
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
			// Without Unicode=true the session uses code page 1252; with it, 65001 (UTF-8).
			Assert.Equal(1252, m_conn.GetEncoding().CodePage);
			using (TripSqlConnection unicode = Agent.Open(";Unicode=true"))
			{
				Assert.Equal(65001, unicode.GetEncoding().CodePage);
				Agent.Run(unicode, "INSERT INTO " + t + " VALUES ('Ærø 日本')");
				Assert.Equal("Ærø 日本", new TripSqlCommand("SELECT s FROM " + t, unicode).ExecuteScalar());
			}
			// The 1252 session cannot encode these two characters, so each becomes ?, and only
			// this row matches '??'.
			Agent.Run(m_conn, "INSERT INTO " + t + " VALUES ('日本')");
			Assert.Equal(1, new TripSqlCommand("SELECT COUNT(*) FROM " + t + " WHERE s = '??'", m_conn).ExecuteScalar());
		}
	}
}
