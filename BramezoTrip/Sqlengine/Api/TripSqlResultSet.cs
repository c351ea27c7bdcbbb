using System;
using System.Collections.Generic;
using System.Globalization;

using Bramezo.Trip.Net;
using Bramezo.Trip.Ado.Sql;

namespace Bramezo.Trip.Sqlengine.Api
{
	/// <summary>
	/// Columns and rows of one statement's result. Rows are kept by their row number in the whole
	/// result, so later blocks are filled into the same set.
	/// </summary>
	internal class TripSqlResultSet
	{
		internal class ColumnInfo
		{
			public string tableName;
			public string columnName;
			public string columnLabel;
			public TripSqlType tripSqlType;
			public int maxLength;
			public bool nullable;
			public bool primaryKey;
		}

		private Toolkit				m_api;
		private string				m_sql;
		private int					m_rowCount;
		private ColumnInfo[]		m_columns;
		private List<object[]>		m_cells = new List<object[]>();
		private List<int[]>			m_sizes = new List<int[]>();

		public TripSqlResultSet(Toolkit api, string statementType, string sql, int columnCount, int rowCount)
		{
			m_api = api;
			m_sql = sql;
			m_rowCount = rowCount;
			m_columns = new ColumnInfo[columnCount];
			for (int i = 0; i < columnCount; i++)
				m_columns[i] = new ColumnInfo();
		}

		public string Sql { get { return m_sql; } }

		/// <summary>
		/// Rows of the whole result, not only of the blocks fetched so far.
		/// </summary>
		public int RowCount
		{
			get { return m_rowCount; }
			set { m_rowCount = value; }
		}

		public int ColumnCount { get { return m_columns.Length; } }

		public object this[int row, int col]
		{
			get { return Row(row)[col]; }
		}

		public void FillColumn(int i, string tableName, string columnName, string columnLabel, TripSqlType type, int maxLength, bool nullable, bool primaryKey)
		{
			ColumnInfo ci = m_columns[i];
			ci.tableName = tableName;
			ci.columnName = columnName;
			ci.columnLabel = columnLabel;
			ci.tripSqlType = type;
			ci.maxLength = maxLength;
			ci.nullable = nullable;
			ci.primaryKey = primaryKey;
		}

		/// <summary>
		/// Sets a cell; with append, text is added to the text the cell already holds.
		/// </summary>
		public void FillCell(int row, int col, object value, int dataSize, bool append)
		{
			object[] cells = Row(row);
			if (append && cells[col] is string)
				cells[col] = (string)cells[col] + value;
			else
				cells[col] = value;
			m_sizes[row][col] = dataSize;
		}

		public ColumnInfo GetColumnInfo(int i)
		{
			return m_columns[i];
		}

		public int GetDataSize(int row, int col)
		{
			Row(row);
			return m_sizes[row][col];
		}

		/// <summary>
		/// Turns the text of a finished row into the types of its columns.
		/// </summary>
		public void FinishRow(int row)
		{
			object[] cells = Row(row);
			for (int col = 0; col < cells.Length; col++)
			{
				string text = cells[col] as string;
				if (text == null || text.Length == 0)
					continue;
				switch (m_columns[col].tripSqlType)
				{
					case TripSqlType.Int:
						cells[col] = Int32.Parse(text, CultureInfo.InvariantCulture);
						break;
					case TripSqlType.Float:
						cells[col] = Double.Parse(text, CultureInfo.InvariantCulture);
						break;
					case TripSqlType.Date:
					case TripSqlType.Time:
						cells[col] = m_api.GetDateForm().ToDateTime(text);
						break;
				}
			}
		}

		private object[] Row(int row)
		{
			while (m_cells.Count <= row)
			{
				m_cells.Add(new object[m_columns.Length]);
				m_sizes.Add(new int[m_columns.Length]);
			}
			return m_cells[row];
		}
	}
}
