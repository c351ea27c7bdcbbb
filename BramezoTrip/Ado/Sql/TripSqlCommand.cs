/*
 * Runs text SQL through the connection's Api.ExecSQL and turns the result into a data reader, a
 * row count or a single value. Parameters are not sent separately. Before each execution that has
 * parameters, DoPrepare copies the command text and replaces each input parameter's marker (its
 * @name, or else the first '?' still unused) with a SQL literal that ParamReplace builds from the
 * parameter's DbType and value. The substituted text is kept in m_strPreparedCmd. Every execute
 * method needs a non-null, open connection, and a failed result is raised as TripAdoException with
 * the server's return message.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

using Bramezo.Trip.Ado;
using Bramezo.Trip.Sqlengine.Api;

// SQL command execution.
namespace Bramezo.Trip.Ado.Sql
{
	public sealed class TripSqlCommand : DbCommand
	{
		private bool				m_bDesignVisible;
		private string				m_strCmdText;
		/// <summary>
		/// Holds the text with literals in place of markers. It is rebuilt on every execution that
		/// has parameters, so a change to a parameter value between runs is picked up.
		/// </summary>
		private string				m_strPreparedCmd = "";
		private TripSqlConnection	m_connection = null;
		private TripSqlTransaction	m_txn = null;
		private	TripSqlParameterCollection	m_parameters = new TripSqlParameterCollection();
		private	UpdateRowSource		m_updatedRowSource;

		#region Public Methods

		public TripSqlCommand()
		{
			m_strCmdText = "";
			m_strPreparedCmd = "";
			m_connection = null;
			m_txn = null;
			m_bDesignVisible = true;
		}

		public TripSqlCommand(string cmdText)
		{
			m_strCmdText = cmdText;
			m_strPreparedCmd = "";
			m_connection = null;
			m_txn = null;
			m_bDesignVisible = true;
		}

		public TripSqlCommand(string cmdText, TripSqlConnection connection)
		{
			m_strCmdText = cmdText;
			m_strPreparedCmd = "";
			m_connection = connection;
			m_txn = null;
			m_bDesignVisible = true;
		}

		public TripSqlCommand(string cmdText, TripSqlConnection connection, TripSqlTransaction txn)
		{
			m_strCmdText = cmdText;
			m_connection = connection;
			m_txn = txn;
			m_bDesignVisible = true;
		}

		public override void Cancel() 
		{
			throw new NotSupportedException();
		}

		#endregion

		#region DbCommand Members

		[Editor("Microsoft.VSDesigner.Data.SQL.Design.SqlCommandTextEditor, Microsoft.VSDesigner, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DefaultValue("")]
		[RefreshProperties(RefreshProperties.All)]
		public override string CommandText 
		{
			get {
				return m_strCmdText;
			}

			set {
				m_strCmdText = value;
			}
		}

		[DefaultValue(60)]
		public override int CommandTimeout 
		{
			// The timeout comes from the connection, so reading it with no connection set throws
			// NullReferenceException. The setter discards its value, so the timeout can only be
			// changed on the connection.
			get {
				return m_connection.ConnectionTimeout;			
			}
			set {
			}
		}

		[RefreshProperties(RefreshProperties.All)]
		[DefaultValue(CommandType.Text)]
		public override CommandType CommandType 
		{
			get {
				return CommandType.Text;
			}
			// CommandType.Text is the only kind accepted: setting Text does nothing, and any other
			// kind throws NotSupportedException.
			set {
				if (value != CommandType.Text)
					throw new NotSupportedException();
			}
		}

		protected override DbParameter CreateDbParameter() 
		{
			return new TripSqlParameter();
		}

		[Editor("Microsoft.VSDesigner.Data.Design.DbConnectionEditor, Microsoft.VSDesigner, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DefaultValue(null)]
		public TripSqlConnection Connection
		{
			get {
				return m_connection;
			}
			set {
				m_connection = value;
			}
		}

		protected override DbConnection DbConnection 
		{
			get {
				return this.Connection;
			}
			set {
				// The cast throws InvalidCastException for another provider's connection, while
				// null is let through.
				this.Connection = (TripSqlConnection)value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public TripSqlParameterCollection Parameters 
		{
			get {
				return m_parameters;
			}
		}

		protected override DbParameterCollection DbParameterCollection 
		{
			get {
				return m_parameters;
			}
		}

		protected override DbTransaction DbTransaction 
		{
			get {
				return m_txn;
			}
			set {
				// Unlike the DbConnection setter, "as" turns a transaction of another type into
				// null instead of throwing.
				m_txn = value as TripSqlTransaction;
			}
		}

		[Browsable(false)]
		[DesignOnly(true)]
		[DefaultValue(true)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override bool DesignTimeVisible 
		{
			get {
				return m_bDesignVisible;
			}
			set {
				m_bDesignVisible = value;
			}
		}

		/// <summary>
		/// Sends the text with the connection's block size and a third argument of 1, then parses
		/// the result under the caller's behavior flags. It passes the result set to a
		/// TripSqlDataReader, which is told to close the connection whenever CloseConnection is
		/// among those flags.
		/// </summary>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) 
		{	
			if (m_connection == null || m_connection.State != ConnectionState.Open)
				throw new InvalidOperationException("Connection must valid and open");

			if (m_parameters.Count > 0) 
			{
				DoPrepare();
			}

			// With zero parameters the raw text goes out unchanged, so a prepared text left from
			// an earlier run with parameters is never reused.
			string sqlToExecute = m_parameters.Count > 0 ? m_strPreparedCmd : m_strCmdText;

			TripSqlResult res = m_connection.Api.ExecSQL(sqlToExecute, m_connection.GetBlockSize(), 1);
			if (res.Succeeded) {
				ResultParser	rp = new ResultParser(m_connection, sqlToExecute, res, behavior);
				return new TripSqlDataReader(rp.ResultSet, m_connection,
					(behavior & CommandBehavior.CloseConnection) != 0);
			}
			else {
				throw new TripAdoException(res.ReturnMsg);
			}
		}
		
		/// <summary>
		/// The count is read from the first cell of the first row when the statement yields a
		/// result set. For example, a cell that prints as "3" returns 3. A non-numeric cell, an
		/// empty result set or a result of any other type gives 0.
		/// </summary>
		public override int ExecuteNonQuery() 
		{
			int iRows = 0;

			if (m_connection == null || m_connection.State != ConnectionState.Open)
				throw new InvalidOperationException("Connection must valid and open");

			if (m_parameters.Count > 0) 
			{
				DoPrepare();
			}

			string sqlToExecute = m_parameters.Count > 0 ? m_strPreparedCmd : m_strCmdText;

			TripSqlResult res = m_connection.Api.ExecSQL(sqlToExecute);
			if (res.Succeeded) 
			{
				ResultParser rp = new ResultParser(m_connection, sqlToExecute, res, CommandBehavior.Default);
				if (rp.ResultType == ResultParser.EResultType.RST_RESULTSET)
				{
					if (rp.ResultSet.RowCount > 0)
					{
						if (int.TryParse(rp.ResultSet[0, 0].ToString(), out iRows) == false)
							iRows = 0;
					}
				}
			}
			else 
			{
				throw new TripAdoException(res.ReturnMsg);
			}

			return iRows;
		}

		/// <summary>
		/// Returns cell [0,0], or null when there are no rows. A FetchKey cell is resolved by
		/// calling GetValue with the connection before it is returned.
		/// </summary>
		public override object ExecuteScalar() 
		{
			object o = null;

			if (m_connection == null || m_connection.State != ConnectionState.Open)
				throw new InvalidOperationException("Connection must valid and open");

			if (m_parameters.Count > 0) 
			{
				DoPrepare();
			}

			string sqlToExecute = m_parameters.Count > 0 ? m_strPreparedCmd : m_strCmdText;

			TripSqlResult res = m_connection.Api.ExecSQL(sqlToExecute);
			if (res.Succeeded) 
			{
				ResultParser rp = new ResultParser(m_connection, sqlToExecute, res, CommandBehavior.Default);
				if (rp.ResultSet.RowCount > 0)
					o = rp.ResultSet[0, 0];

				if (o is FetchKey)
				{
					o = ((FetchKey)o).GetValue(m_connection);
				}
			}
			else 
			{
				throw new TripAdoException(res.ReturnMsg);
			}

			return o;
		}

		/// <summary>
		/// Substitution always happens at execution time in DoPrepare, whether or not Prepare was
		/// called.
		/// </summary>
		public override void Prepare() 
		{
			// not supported
		}

		[DefaultValue(UpdateRowSource.None)]
		public override UpdateRowSource UpdatedRowSource 
		{
			get {
				return m_updatedRowSource;
			}
			set {
				m_updatedRowSource = value;
			}
		}
		#endregion

		#region Private helper methods

		/// <summary>
		/// Doubling single quotes keeps the value inside one SQL string literal, so it's becomes
		/// it''s.
		/// </summary>
		private static string EscapeLiteral(string value)
		{
			return value.Replace("'", "''");
		}

		/// <summary>
		/// Text that parses as an invariant-culture float is emitted bare: "1.5e3" stays 1.5e3.
		/// Anything else is quoted: "abc" becomes 'abc', and "1,5" becomes '1,5' because thousands
		/// separators are not allowed.
		/// </summary>
		private static string NumericOrLiteral(string value)
		{
			double d;
			if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return value;
			return string.Format("'{0}'", EscapeLiteral(value));
		}
 
		/// <summary>
		/// Replaces exactly the marker at index in sb with a literal. Null and DBNull become NULL
		/// whatever the DbType.
		/// </summary>
		private void ParamReplace(StringBuilder sb, StringBuilder mask, string replaceThis, DbType dbType, int index, object replacement)
		{
			string str;

			if (replacement == null || replacement is DBNull)
			{
				str = "NULL";
			}
			else 
			{
				if (dbType == DbType.AnsiString ||
					dbType == DbType.AnsiStringFixedLength ||
					dbType == DbType.String ||
					dbType == DbType.StringFixedLength)
				{
					if (replacement is string)
						str = string.Format("'{0}'", EscapeLiteral((string)replacement));
					else
						str = string.Format("'{0}'", EscapeLiteral(replacement.ToString()));
				}
				else if (dbType == DbType.Date)
				{
					// In Trip, one can use, for example, TO_DATE function to
					// represent a day (with or without specific time value),  
					// in string form of the date. For this reason, Statement
					// should not name parameter names same as data type names,
					// such as DATE, TIME, etc. else there will be interpretation
					// problem.
					if (replacement is DateTime)
						str = string.Format("'{0}'", m_connection.GetDateForm().ToText((DateTime)replacement, 0));
					else if (replacement is string)
						str = string.Format("'{0}'", EscapeLiteral((string)replacement));
					else
						str = string.Format("'{0}'", EscapeLiteral(replacement.ToString()));
				}
				else if (dbType == DbType.Time)
				{
					// In Trip, one can use, for example, TO_TIME function to
					// represent a day (with or without specific time value),  
					// in string form of the date. For this reason, Statement
					// should not name parameter names same as data type names,
					// such as DATE, TIME, etc. else there will be interpretation
					// problem.
					if (replacement is DateTime)
						str = string.Format("'{0}'", m_connection.GetDateForm().ToText((DateTime)replacement, 2));
					else if (replacement is string)
						str = string.Format("'{0}'", EscapeLiteral((string)replacement));
					else
						str = string.Format("'{0}'", EscapeLiteral(replacement.ToString()));
				}
				else if (dbType == DbType.Guid)
				{
					// Guid text contains only hex digits and dashes, so it is quoted without
					// escaping.
					if (replacement is Guid)
						str = string.Format("'{0}'", ((Guid)replacement).ToString());
					else if (replacement is string)
						str = string.Format("'{0}'", EscapeLiteral((string)replacement));
					else
						str = string.Format("'{0}'", EscapeLiteral(replacement.ToString()));
				}
				else if (dbType == DbType.Binary && replacement is byte[])
				{
					// For bytes {0x0A, 0xFF}, BitConverter gives "0A-FF", and with the dashes
					// removed the literal is X'0AFF'.
					str = string.Format("X'{0}'", BitConverter.ToString((byte[])replacement).Replace("-", ""));
				}
				else
				{
					// Other DbTypes fall back on the value's runtime type. A bool becomes 1 or 0.
					// A DateTime uses date form 1. Other value types are formatted in the
					// invariant culture, so decimal 1.5 gives 1.5 under any thread culture.
					if (replacement is string)
						str = NumericOrLiteral((string)replacement);
					else if (replacement is DateTime)
						str = string.Format("'{0}'", m_connection.GetDateForm().ToText((DateTime)replacement, 1));
					else if (replacement is bool)
						str = (bool)replacement ? "1" : "0";
					else if (replacement is ValueType)
						str = Convert.ToString(replacement, CultureInfo.InvariantCulture);
					else
						str = NumericOrLiteral(replacement.ToString());
				}
			}

			// The mask gets a filler exactly as long as the literal, so sb and mask keep equal
			// lengths, and offsets found in the mask stay valid in sb for later parameters.
			sb.Replace(replaceThis, str, index, replaceThis.Length);
			// The value is blanked out in the mask, so later markers are never looked for inside it.
			mask.Replace(replaceThis, new string('\0', str.Length), index, replaceThis.Length);
		}
		
		private void DoPrepare() 
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(m_strCmdText);
			// Markers are searched for in this mask rather than in sb. Text inside an already
			// inserted value, such as a '?' or "@b" in a string, is therefore never taken for a
			// marker.
			StringBuilder mask = new StringBuilder(m_strCmdText);

			foreach (TripSqlParameter param in m_parameters) 
			{
				if (param.Direction == ParameterDirection.Input ||
					param.Direction == ParameterDirection.InputOutput)
				{
					string pname;

					// A leading @ is added when missing, so the names "id" and "@id" both look for
					// the marker @id.
					if (param.ParameterName.StartsWith("@"))
						pname = param.ParameterName;
					else
						pname = string.Format("@{0}", param.ParameterName); 

					string maskedCmd = mask.ToString();
					// A marker ends where the name ends, so @id is not found inside @id2.
					Match marker = Regex.Match(maskedCmd, Regex.Escape(pname) + @"(?!\w)");

					int index = -1;
					if (marker.Success) 
					{
						ParamReplace(sb, mask, pname, param.DbType, marker.Index, param.Value);
					}
					else if ((index = maskedCmd.IndexOf('?')) >= 0) 
					{
						ParamReplace(sb, mask, "?", param.DbType, index, param.Value);
					}
					else 
					{
						// This is reached when an input parameter finds neither its @name nor a
						// '?', for example when there are more input parameters than markers. The
						// message shows the text as substituted so far.
						throw new TripAdoException("Parameter markers not found for all parameters (param=" + pname + ", cmd=" + sb.ToString() + ")");
					}
				}
			}//foreach
			m_strPreparedCmd = sb.ToString();
		}
		#endregion
	}
}
