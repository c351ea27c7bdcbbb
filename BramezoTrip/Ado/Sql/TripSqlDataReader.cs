/*
 * Walks a TripSqlResultSet row by row. m_row is the current row, starting before the first, and
 * m_blocks counts the blocks of the connection's block size loaded so far. When Read moves past
 * the loaded rows, it reruns the set's SQL for the next block and lets ResultParser fill that
 * block into the same set, so row numbers stay those of the whole result. Values come from the
 * set's cells: null becomes DBNull and FetchKey cells are fetched through the connection, and the
 * typed getters all build on GetValue.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;

using Bramezo.Trip.Sqlengine.Api;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// Forward-only reader over a result set; rows past the first block are fetched block by
	/// block as they are read.
	/// </summary>
	public sealed class TripSqlDataReader : DbDataReader
	{
		private TripSqlResultSet	m_resultSet;
		private TripSqlConnection	m_connection;
		/// <summary>
		/// When set, the first Close of the reader also closes the connection.
		/// </summary>
		private bool				m_closeConnection;
		private bool				m_closed = false;
		/// <summary>
		/// Starts at -1 so that the first Read lands on row 0.
		/// </summary>
		private int					m_row = -1;
		/// <summary>
		/// Read treats rows below m_blocks times the block size as loaded, so starting at 1 takes
		/// the first block to be present already.
		/// </summary>
		private int					m_blocks = 1;

		internal TripSqlDataReader(TripSqlResultSet resultSet, TripSqlConnection connection, bool closeConnection)
		{
			m_resultSet = resultSet;
			m_connection = connection;
			m_closeConnection = closeConnection;
		}

		#region Rows

		public override bool Read()
		{
			// RowCount is the size of the whole result, so this stops at the true end and not at
			// the end of the loaded blocks; a closed reader reads nothing.
			if (m_closed || m_row + 1 >= m_resultSet.RowCount)
				return false;

			m_row++;
			int blockSize = m_connection.GetBlockSize();
			// Example: with a block size of 100, row 100 is the first row past block 1, so
			// m_blocks becomes 2 and block 2 is requested.
			if (m_row >= m_blocks * blockSize)
			{
				// The loaded rows ran out: fetch the next block into the same result set.
				m_blocks++;
				TripSqlResult res = m_connection.Api.ExecSQL(m_resultSet.Sql, blockSize, m_blocks);
				if (!res.Succeeded)
					throw new TripAdoException(res.ReturnMsg);
				// The parser is made only for what its constructor does with the reply and
				// m_resultSet; the object itself is not kept.
				new ResultParser(m_connection, res, m_resultSet);
			}
			return m_row < m_resultSet.RowCount;
		}

		public override bool NextResult()
		{
			return false;
		}

		public override bool HasRows
		{
			get { return m_resultSet.RowCount > 0; }
		}

		public override int RecordsAffected
		{
			get { return -1; }
		}

		public override int Depth
		{
			get { return 0; }
		}

		public override bool IsClosed
		{
			get { return m_closed; }
		}

		public override void Close()
		{
			// m_closed makes this idempotent, so an owned connection is closed at most once.
			if (!m_closed && m_closeConnection)
				m_connection.Close();
			m_closed = true;
		}

		public override IEnumerator GetEnumerator()
		{
			return new DbEnumerator(this, m_closeConnection);
		}

		#endregion

		#region Columns

		public override int FieldCount
		{
			get { return m_resultSet.ColumnCount; }
		}

		public override string GetName(int ordinal)
		{
			return m_resultSet.GetColumnInfo(ordinal).columnLabel;
		}

		public override int GetOrdinal(string name)
		{
			// Matches the column label without regard to case and returns the first match; no
			// match throws IndexOutOfRangeException carrying the name.
			for (int i = 0; i < FieldCount; i++)
				if (String.Compare(GetName(i), name, StringComparison.OrdinalIgnoreCase) == 0)
					return i;
			throw new IndexOutOfRangeException(name);
		}

		public override Type GetFieldType(int ordinal)
		{
			// Int, Float, Date and Time match what FinishRow parses cell text into; any type not
			// listed is reported as string.
			switch (m_resultSet.GetColumnInfo(ordinal).tripSqlType)
			{
				case TripSqlType.Int:
					return typeof(int);
				case TripSqlType.Float:
					return typeof(double);
				case TripSqlType.Date:
				case TripSqlType.Time:
				case TripSqlType.DateTime:
					return typeof(DateTime);
				case TripSqlType.LongVarBinary:
					return typeof(byte[]);
				default:
					return typeof(string);
			}
		}

		public override string GetDataTypeName(int ordinal)
		{
			// The enum member's name, e.g. LongVarBinary.
			return m_resultSet.GetColumnInfo(ordinal).tripSqlType.ToString();
		}

		/// <summary>
		/// The column facts in the form DbCommandBuilder reads.
		/// </summary>
		public override DataTable GetSchemaTable()
		{
			// One row per column in ordinal order. IsUnique is always false, IsLong marks
			// LongVarChar and LongVarBinary, and ProviderType is the numeric TripSqlType.
			DataTable table = new DataTable("SchemaTable");
			table.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
			table.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
			table.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
			table.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
			table.Columns.Add(SchemaTableColumn.ProviderType, typeof(int));
			table.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
			table.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
			table.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
			table.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
			table.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
			table.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));

			for (int i = 0; i < FieldCount; i++)
			{
				TripSqlResultSet.ColumnInfo ci = m_resultSet.GetColumnInfo(i);
				table.Rows.Add(ci.columnLabel, i, ci.maxLength, GetFieldType(i), (int)ci.tripSqlType, ci.nullable,
					ci.primaryKey, false,
					ci.tripSqlType == TripSqlType.LongVarChar || ci.tripSqlType == TripSqlType.LongVarBinary,
					ci.tableName, ci.columnName);
			}
			return table;
		}

		#endregion

		#region Values

		/// <summary>
		/// NULL cells read as DBNull; a long value is fetched by its key.
		/// </summary>
		public override object GetValue(int ordinal)
		{
			// Reads the current row set by Read.
			object o = m_resultSet[m_row, ordinal];
			if (o == null)
				return DBNull.Value;
			// A FetchKey holds a value that was not sent with the row. It is fetched again on
			// every call, because the result is not stored back.
			if (o is FetchKey)
				return ((FetchKey)o).GetValue(m_connection);
			return o;
		}

		public override int GetValues(object[] values)
		{
			// Fills only as many slots as both the array and the row have, and returns that count.
			int n = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < n; i++)
				values[i] = GetValue(i);
			return n;
		}

		public override object this[int ordinal]
		{
			get { return GetValue(ordinal); }
		}

		public override object this[string name]
		{
			get { return GetValue(GetOrdinal(name)); }
		}

		public override bool IsDBNull(int ordinal)
		{
			object o = m_resultSet[m_row, ordinal];
			// Looks at the raw cell, so a FetchKey cell counts as not null without being fetched.
			return o == null || o is DBNull;
		}

		public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
		public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
		public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
		public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }
		public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
		public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
		public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
		public override Guid GetGuid(int ordinal) { return new Guid(GetString(ordinal)); }
		public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
		public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
		public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
		public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal)); }

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			// A null buffer returns the full length. Otherwise n is clamped: e.g. 10 bytes at
			// offset 8 with length 5 copy 2, and offset 10 copies 0.
			byte[] data = (byte[])GetValue(ordinal);
			if (buffer == null)
				return data.Length;
			int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			Array.Copy(data, dataOffset, buffer, bufferOffset, n);
			return n;
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			// Same clamp as GetBytes, counted in chars of the string.
			string data = GetString(ordinal);
			if (buffer == null)
				return data.Length;
			int n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
			return n;
		}

		#endregion
	}
}
