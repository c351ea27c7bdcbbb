using System;
using System.Collections;
using System.Configuration.Install;

using Bramezo.Trip.TripSql.Install;

namespace InstallHost
{
	/// <summary>
	/// InstallHost install|uninstall /TARGETDIR=dir
	/// Does the Windows Installer's part and no more: it runs the custom actions with an
	/// InstallContext of its arguments; Install then Commit, or Rollback when Install throws.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1 || (args[0] != "install" && args[0] != "uninstall"))
			{
				Console.Error.WriteLine("usage: InstallHost install|uninstall /TARGETDIR=dir");
				return 2;
			}
			TripSqlInstallerActions actions = new TripSqlInstallerActions();
			// Each /name=value goes into the context's parameters; Mono's InstallContext does not
			// split them itself.
			actions.Context = new InstallContext();
			for (int i = 1; i < args.Length; i++)
			{
				int eq = args[i].IndexOf('=');
				actions.Context.Parameters[args[i].Substring(0, Math.Max(eq, 0)).TrimStart('/')] = args[i].Substring(eq + 1);
			}
			IDictionary state = new Hashtable();

			if (args[0] == "uninstall")
			{
				actions.Uninstall(state);
				Console.WriteLine("Uninstalled.");
				return 0;
			}
			try
			{
				actions.Install(state);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Install failed: " + ex.Message + "; rolling back.");
				actions.Rollback(state);
				return 1;
			}
			actions.Commit(state);
			Console.WriteLine("Installed.");
			return 0;
		}
	}
}
