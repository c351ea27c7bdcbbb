/*
 * Hands out this provider's concrete ADO.NET objects through the DbProviderFactory contract.
 * Generic code can then build commands, connections, adapters, parameters, command builders and
 * connection-string builders from the shared Instance. Each Create call returns a new object, and
 * no data source enumerator is offered.
 */
using System.Data.Common;

using Bramezo.Trip.Ado;

namespace Bramezo.Trip.Ado.Sql {
	public sealed class TripSqlProviderFactory : DbProviderFactory	{
		public static readonly TripSqlProviderFactory Instance = new TripSqlProviderFactory();

		#region DbProviderFactory Members
		public override DbCommand CreateCommand() 
		{
			return new TripSqlCommand();
		}

		public override DbDataAdapter CreateDataAdapter()
		{
			return new TripSqlDataAdapter();
		}
		
		public override DbConnection CreateConnection() 
		{
			return new TripSqlConnection();
		}

		public override DbParameter CreateParameter()
		{
			return new TripSqlParameter();
		}
		
		public override DbCommandBuilder CreateCommandBuilder() 
		{
			return new TripSqlCommandBuilder();
		}
		
		public override DbConnectionStringBuilder CreateConnectionStringBuilder() 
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
