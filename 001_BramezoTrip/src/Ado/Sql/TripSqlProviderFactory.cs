using System.Data.Common;

using Bramezo.Trip.Ado;

namespace Bramezo.Trip.Ado.Sql {
	public sealed class TripSqlProviderFactory : DbProviderFactory	{
		#region DbProviderFactory Members
		public TripSqlCommand CreateCommand() 
		{
			return new TripSqlCommand();
		}

		public TripSqlDataAdapter CreateDataAdapter()
		{
			return new TripSqlDataAdapter();
		}
		
		public TripSqlConnection CreateConnection() 
		{
			return new TripSqlConnection();
		}

		public TripSqlParameter CreateParameter()
		{
			return new TripSqlParameter();
		}
		
		public TripSqlCommandBuilder CreateCommandBuilder() 
		{
			return new TripSqlCommandBuilder();
		}
		
		public TripSqlConnectionStringBuilder CreateConnectionStringBuilder() 
		{
			return new TripSqlConnectionStringBuilder();
		}
		
		public override bool CanCreateDataSourceEnumerator 
		{
			get {return false;}
		}

		#endregion	
	}
}
