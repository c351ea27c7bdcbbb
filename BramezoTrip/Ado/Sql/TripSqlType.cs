/*
 * Column and parameter types that TripSqlParameter maps to and from DbType.
 */
using System;

namespace Bramezo.Trip.Ado.Sql
{
	public enum TripSqlType
	{
		Null = 0,
		Float = 1,
		Int = 2,
		LongVarBinary = 3,
		LongVarChar = 4,
		VarChar = 5,
		Date = 6,
		Time = 7,
		DateTime = 8
	}
}
