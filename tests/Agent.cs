using System;
using System.IO;
using Bramezo.Trip.Ado.Sql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BramezoTrip.Tests
{
	// The TbAgent stand-in, started once for the provider tests on a free port of this machine.
	public static class Agent
	{
		static readonly int Port = new TbAgent.Agent("system", "manager", Path.GetTempFileName()).Start(0);

		public static string ConnectionString(string extra = "")
		{
			return "Data Source=localhost;Port=" + Port + ";User ID=system;Password=manager;Block Size=3" + extra;
		}

		public static TripSqlConnection Open(string extra = "")
		{
			TripSqlConnection conn = new TripSqlConnection(ConnectionString(extra));
			conn.Open();
			return conn;
		}

		public static object Run(TripSqlConnection conn, string sql)
		{
			return new TripSqlCommand(sql, conn).ExecuteNonQuery();
		}

		// A new table of the given columns, named after the test.
		public static string Table(TripSqlConnection conn, string columns)
		{
			string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Run(conn, "CREATE TABLE " + name + " (" + columns + ")");
			return name;
		}
	}
}
