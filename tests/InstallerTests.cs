/*
 * Drives TripSqlInstallerActions through install, uninstall, rollback and the before-install and
 * before-uninstall checks, then inspects what they change: the registry, machine.config, the
 * services file, TRIPsystem.rcs and the install logs. The constructor resets that shared state for
 * every test. It copies InstallOdbc.exe into the target as the 32- and 64-bit helpers, deletes
 * both vendor registry trees and rewrites the services file to one line. Actions points each
 * action object at the temporary target folder, and Dialogs clicks away the message boxes the
 * actions raise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bramezo.Trip.TripSql.Install;
using Microsoft.Win32;
using Xunit;

namespace BramezoTrip.Tests
{
	// Runs only inside tests/sandbox.sh, which gives the process its own registry store,
	// machine.config and services file.
	public class InstallerTests : IDisposable
	{
		const string RELEASE_KEY = "SOFTWARE\\Bramezo\\TRIPsql";
		/// <summary>
		/// Each test gets its own target folder, which Dispose removes again.
		/// </summary>
		readonly string m_target = Temp();
		readonly string m_services = Environment.GetEnvironmentVariable("windir") + "/System32/drivers/etc/services";

		public InstallerTests()
		{
			Assert.True(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") != null && Environment.GetEnvironmentVariable("MONO_CFG_DIR") != null,
				"run the tests through tests/sandbox.sh");
			foreach (string bits in new[] { "32", "64" })
			{
				Directory.CreateDirectory(m_target + "/bin/x86-" + bits);
				// The copies are named InstallOdbc32.exe and InstallOdbc64.exe under bin/x86-32
				// and bin/x86-64, and the install log later reports InstallOdbc32 by that name.
				File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallOdbc.exe"), m_target + "/bin/x86-" + bits + "/InstallOdbc" + bits + ".exe");
			}
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Bramezo", false);
			Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\TelraNo", false);
			File.WriteAllText(m_services, "echo 7/tcp\n");
		}

		public void Dispose()
		{
			Directory.Delete(m_target, true);
		}

		static string Temp()
		{
			string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		TripSqlInstallerActions Actions(TripSqlInstallerActions actions = null)
		{
			actions = actions ?? new TripSqlInstallerActions();
			actions.Context = new InstallContext();
			// Install and uninstall read TARGETDIR from the context;
			// BeforeUninstallNeedsTheTargetDir shows what happens without it.
			actions.Context.Parameters["TARGETDIR"] = m_target;
			return actions;
		}

		// A TRIPsystem folder with the 32-bit runtime and the given TRIPsystem.rcs.
		static string TripSystem(string rcs)
		{
			// The fake TRIPsystem is registered through TDBS_HOME and holds an empty
			// bin/tdbsrtl.dll plus the given rcs text. The caller deletes the folder.
			string home = Temp();
			Directory.CreateDirectory(home + "/bin");
			File.WriteAllText(home + "/bin/tdbsrtl.dll", "");
			File.WriteAllText(home + "/TRIPsystem.rcs", rcs);
			Registry.LocalMachine.CreateSubKey("SOFTWARE\\Bramezo\\TRIPsystem").SetValue("TDBS_HOME", home);
			return home;
		}

		static object Release()
		{
			return Registry.LocalMachine.OpenSubKey(RELEASE_KEY).GetValue("RELEASECODE");
		}

		string Log(string prefix)
		{
			// Single makes the read fail unless exactly one log with this prefix exists in the
			// target folder.
			return File.ReadAllText(Directory.GetFiles(m_target, prefix + "_*.log").Single());
		}

		// Runs the action, pressing the button of each message box it shows; returns their captions.
		static List<string> Dialogs(string button, Action action)
		{
			List<string> captions = new List<string>();
			// A Windows Forms timer ticks from the message loop that a modal message box runs, so
			// it fires while action is blocked in a dialog. Every 200 ms it clicks each button
			// with the wanted text.
			using (Timer timer = new Timer())
			{
				timer.Interval = 200;
				timer.Tick += (s, e) => {
					// OpenForms is copied first because clicking a button closes its form and
					// changes the collection.
					foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
						foreach (Button b in form.Controls.OfType<Button>().Where(b => b.Text == button))
						{
							captions.Add(form.Text);
							b.PerformClick();
						}
				};
				timer.Start();
				action();
			}
			return captions;
		}

		void FailedInstall(IDictionary state)
		{
			// Without a services file the install throws, and both the dialog caption and the
			// exception message are checked.
			File.Delete(m_services);
			List<string> dialogs = Dialogs("OK", () =>
				Assert.Contains("Unable to locate services file", Assert.ThrowsAny<Exception>(() => Actions().Install(state)).Message));
			Assert.Contains("TRIPsql setup failed", dialogs);
		}

		[Fact]
		public void InstallRegistersTheProviderAndConfiguresTripSystem()
		{
			// An earlier release 2000000 is present. Install stores it in state as a string under
			// RELEASECODE_32 and writes 2010000.
			Registry.LocalMachine.CreateSubKey(RELEASE_KEY).SetValue("RELEASECODE", 2000000, RegistryValueKind.DWord);
			string rcs = "[Privileged]\nTDBS_SECRET=1\n[NonPrivileged]\nOLD_SQL=c:\\old\\SqlEngine.dll\nTDBS_ASELIBS=FOO,OLD_SQL\nSQL_LAZYINDEX=5\n";
			string home = TripSystem(rcs);
			Hashtable state = new Hashtable();

			Dialogs("OK", () => Actions().Install(state));

			Assert.Equal("2000000", state["RELEASECODE_32"]);
			Assert.Equal(2010000, Release());
			Assert.Contains("invariant=\"Bramezo.Trip.Ado.Sql\"", File.ReadAllText(RuntimeEnvironment.SystemConfigurationFile));
			Assert.Equal(m_target + "\\bin\\", Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders\\TRIPsql").GetValue(""));
			string log = Log("install");
			Assert.Contains("InstallOdbc32: registered", log);
			Assert.Contains("INSTALLATION COMPLETED", log);
			Assert.Equal(rcs, File.ReadAllText(home + "/TRIPsystem.rcs.bak"));
			string[] lines = File.ReadAllLines(home + "/TRIPsystem.rcs");
			// OLD_SQL, named in TDBS_ASELIBS, is replaced there by TRIPSQL_ENGINE and its own line
			// is removed. The other lines keep their order, the new keys are appended, and the
			// original text is kept as TRIPsystem.rcs.bak.
			Assert.Equal(new[] { "[Privileged]", "TDBS_SECRET=1", "[NonPrivileged]", "TDBS_ASELIBS=FOO,TRIPSQL_ENGINE", "SQL_LAZYINDEX=5",
				"TRIPSQL_ENGINE=" + m_target + "\\bin\\x86-32\\sqlengine.dll", "TRIPSQL_BASES=" + m_target + "\\bases",
				"SQL_BATCHINDEX=0", "SQL_SELECTTEXT=0", "SQL_SELECTBLOB=0" }, lines);
			// With TRIPsystem present, the services file stays untouched.
			Assert.Equal("echo 7/tcp\n", File.ReadAllText(m_services));
			Directory.Delete(home, true);
		}

		[Fact]
		public void InstallWithoutTripSystemReservesThePctdbsPort()
		{
			Dialogs("OK", () => Actions().Install(new Hashtable()));
			// Installing twice still leaves only one pctdbs line, for port 23457.
			Dialogs("OK", () => Actions().Install(new Hashtable()));
			Assert.Equal(new[] { "echo 7/tcp", "pctdbs          23457/tcp                           #TRIP client access" }, File.ReadAllLines(m_services));
		}

		[Fact]
		public void AFailedInstallIsLoggedShownAndRethrown()
		{
			FailedInstall(new Hashtable());
			Assert.Contains("FATAL   INSTALLATION FAILED (Exception: Unable to locate services file", Log("install"));
		}

		[Fact]
		public void RollbackRestoresTheEarlierReleaseCode()
		{
			Registry.LocalMachine.CreateSubKey(RELEASE_KEY).SetValue("RELEASECODE", 2000000, RegistryValueKind.DWord);
			Hashtable state = new Hashtable();
			// The failed install has already written 2010000. Rollback with the same state
			// dictionary puts back 2000000 without any dialog and logs to the failed-install log.
			FailedInstall(state);
			Assert.Equal(2010000, Release());

			Assert.Empty(Dialogs("OK", () => Actions().Rollback(state)));
			Assert.Equal(2000000, Release());
			Assert.Contains("ROLLBACK COMPLETED", Log("failed-install"));
		}

		[Fact]
		public void UninstallRemovesWhatInstallWrote()
		{
			Dialogs("OK", () => Actions().Install(new Hashtable()));
			Dialogs("OK", () => Actions().Uninstall(new Hashtable()));

			Assert.Null(Registry.LocalMachine.OpenSubKey(RELEASE_KEY));
			Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders\\TRIPsql"));
			Assert.DoesNotContain("Bramezo.Trip.Ado.Sql", File.ReadAllText(RuntimeEnvironment.SystemConfigurationFile));
			string log = Log("uninstall");
			Assert.Contains("InstallOdbc32: unregistered", log);
			Assert.Contains("UNINSTALL COMPLETE", log);
		}

		[Fact]
		public void ASetMachinePathIsSavedAndEditedFurther()
		{
			RegistryKey env = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment");
			env.SetValue("Path", "a");
			Bramezo.Trip.TripSql.Install.Path path = Bramezo.Trip.TripSql.Install.Path.SystemPath;
			path.Rollback();
			// The saved Path goes from a to b;c, and Add then appends d after a semicolon.
			path.PATH = "b;c";
			// Save writes the value, then fails to tell the programs of a desktop that Mono lacks.
			Record.Exception(() => path.Save());
			Assert.Equal("b;c", env.GetValue("Path"));
			path.Add("d");
			Record.Exception(() => path.Save());
			Assert.Equal("b;c;d", env.GetValue("Path"));
		}

		// Mono's Installer does not call OnBeforeInstall and OnBeforeUninstall, so the tests do.
		class Checks : TripSqlInstallerActions
		{
			public void CheckInstall() { OnBeforeInstall(new Hashtable()); }
			public void CheckUninstall() { OnBeforeUninstall(new Hashtable()); }
		}

		[Fact]
		public void BeforeInstallRefusesAnEarlierRelease()
		{
			Registry.LocalMachine.CreateSubKey("SOFTWARE\\TelraNo\\TRIPsql").SetValue("RELEASECODE", "old");
			// A RELEASECODE under the TelraNo key is reported as an older installation and stops
			// the check.
			Assert.Contains("older TRIPsql installation", Assert.Throws<InstallException>(() => ((Checks)Actions(new Checks())).CheckInstall()).Message);
		}

		[Fact]
		public void BeforeInstallAsksToConfirmAPartialInstall()
		{
			Checks checks = (Checks)Actions(new Checks());
			// With no TRIPsystem registered, the check asks for confirmation: Cancel aborts with
			// an exception, and OK lets it pass after one dialog. Once TripSystem registers a
			// home, no dialog appears.
			List<string> dialogs = Dialogs("Cancel", () =>
				Assert.Contains("aborted", Assert.Throws<InstallException>(() => checks.CheckInstall()).Message));
			Assert.Equal(new[] { "Confirm Partial Install" }, dialogs);
			Assert.Single(Dialogs("OK", () => checks.CheckInstall()));

			string home = TripSystem("");
			Assert.Empty(Dialogs("OK", () => checks.CheckInstall()));
			Directory.Delete(home, true);
		}

		[Fact]
		public void BeforeUninstallNeedsTheTargetDir()
		{
			Checks checks = new Checks();
			checks.Context = new InstallContext();
			Assert.Equal("TARGETDIR parameter is missing.", Assert.ThrowsAny<Exception>(() => checks.CheckUninstall()).Message);
		}
	}
}
