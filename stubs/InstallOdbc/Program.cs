// Stand-in for the bundled tools bin\x86-32\InstallOdbc32.exe and bin\x86-64\InstallOdbc64.exe,
// which register the TRIPsql ODBC driver with the ODBC driver manager. There is no driver manager
// here: it registers nothing and says on stdout what it did. Copied under both names.
using System;
using System.IO;
using System.Reflection;

namespace InstallOdbc
{
	class Program
	{
		static int Main(string[] args)
		{
			string tool = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
			string action = args.Length > 0 ? args[args.Length - 1] : "";
			if (action != "install" && action != "uninstall")
			{
				Console.Error.WriteLine("usage: {0} [-q] install|uninstall", tool);
				return 1;
			}
			Console.WriteLine("{0}: {1} the TRIPsql ODBC driver ({2}-bit)", tool,
				action == "install" ? "registered" : "unregistered", tool.EndsWith("64") ? 64 : 32);
			return 0;
		}
	}
}
