using System.Data;
using System.Data.Common;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// Builds INSERT, UPDATE and DELETE commands for a TripSqlDataAdapter from its select command.
	/// </summary>
	public sealed class TripSqlCommandBuilder : DbCommandBuilder
	{
		public TripSqlCommandBuilder()
		{
		}

		public TripSqlCommandBuilder(TripSqlDataAdapter adapter)
		{
			DataAdapter = adapter;
		}

		protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
		{
			// TripSqlParameter takes its types from the value it is given.
		}

		// TripSqlCommand finds a parameter by the first place its name occurs, so the closing
		// underscore keeps one name from being the start of another (@p1_ and @p10_).
		protected override string GetParameterName(int parameterOrdinal)
		{
			return "@p" + parameterOrdinal + "_";
		}

		protected override string GetParameterName(string parameterName)
		{
			return "@" + parameterName + "_";
		}

		protected override string GetParameterPlaceholder(int parameterOrdinal)
		{
			return GetParameterName(parameterOrdinal);
		}

		protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
		{
			TripSqlDataAdapter tripAdapter = (TripSqlDataAdapter)adapter;
			if (adapter == DataAdapter)
				tripAdapter.RowUpdating -= OnRowUpdating;
			else
				tripAdapter.RowUpdating += OnRowUpdating;
		}

		private void OnRowUpdating(object sender, RowUpdatingEventArgs e)
		{
			RowUpdatingHandler(e);
		}
	}
}
