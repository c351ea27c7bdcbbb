using System;
using System.Data.Common;

namespace Bramezo.Trip.Ado.Sql
{
	/// <summary>
	/// Fills DataSets from TRIPsql and writes their changes back.
	/// </summary>
	public sealed class TripSqlDataAdapter : DbDataAdapter
	{
		/// <summary>
		/// Raised before a row's command runs; TripSqlCommandBuilder supplies its commands here.
		/// </summary>
		public event EventHandler<RowUpdatingEventArgs> RowUpdating;

		public TripSqlDataAdapter()
		{
		}

		public TripSqlDataAdapter(TripSqlCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}

		public TripSqlDataAdapter(string selectCommandText, TripSqlConnection connection)
			: this(new TripSqlCommand(selectCommandText, connection))
		{
		}

		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			if (RowUpdating != null)
				RowUpdating(this, value);
		}
	}
}
