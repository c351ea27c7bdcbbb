/*
 * Opens a TRIPsql connection from the first argument, runs the SQL in the second and prints the
 * outcome. With -scalar it prints a single value; for a statement starting with select it prints a
 * tab-separated table with a header and a row count; otherwise it prints the affected-row count.
 * Extra name=value arguments become command parameters. It returns 2 on bad usage, 1 on a
 * TripAdoException and 0 on success.
 */
using System;
using System.Data.Common;

using Bramezo.Trip.Ado;
using Bramezo.Trip.Ado.Sql;

namespace TripSqlExample
{
	/// <summary>
	/// TripSqlExample "connection string" "SQL" [name=value ...] [-scalar]
	/// Runs one statement through the TRIPsql provider and prints what came back.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: TripSqlExample \"connection string\" \"SQL\" [name=value ...] [-scalar]");
				return 2;
			}
			try
			{
				using (TripSqlConnection conn = new TripSqlConnection(args[0]))
				{
					conn.Open();
					Console.WriteLine("Connected to {0}, base {1}", conn.ServerVersion, conn.Database);

					TripSqlCommand cmd = new TripSqlCommand(args[1], conn);
					bool scalar = false;
					for (int i = 2; i < args.Length; i++)
					{
						int eq = args[i].IndexOf('=');
						if (args[i] == "-scalar")
							scalar = true;
						else
							cmd.Parameters.Add(new TripSqlParameter(args[i].Substring(0, eq), args[i].Substring(eq + 1)));
					}

					if (scalar)
						Print(cmd.ExecuteScalar());
					else if (args[1].TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase))
					{
						using (DbDataReader reader = cmd.ExecuteReader())
						{
							for (int i = 0; i < reader.FieldCount; i++)
								Console.Write(i == 0 ? "{0}" : "\t{0}", reader.GetName(i));
							Console.WriteLine();
							int rows = 0;
							while (reader.Read())
							{
								for (int i = 0; i < reader.FieldCount; i++)
								{
									if (i > 0)
										Console.Write("\t");
									// Passing false keeps the whole row on one line; the newline
									// is written after the last column.
									Print(reader.GetValue(i), false);
								}
								Console.WriteLine();
								rows++;
							}
							Console.WriteLine("({0} rows)", rows);
						}
					}
					else
						Console.WriteLine("{0} rows affected", cmd.ExecuteNonQuery());
				}
				return 0;
			}
			catch (TripAdoException ex)
			{
				Console.Error.WriteLine("Error: " + ex.Message);
				return 1;
			}
		}

		static void Print(object value, bool newLine = true)
		{
			string text;
			// Database nulls and null both print as NULL, and binary values print only their
			// length. Dates use one fixed pattern.
			if (value is DBNull || value == null)
				text = "NULL";
			else if (value is byte[])
				text = String.Format("<{0} bytes>", ((byte[])value).Length);
			else if (value is DateTime)
				text = ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
			else
				text = value.ToString();
			Console.Write(newLine ? text + Environment.NewLine : text);
		}
	}
}
