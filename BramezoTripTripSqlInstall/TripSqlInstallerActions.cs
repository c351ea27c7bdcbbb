/*
 * Installer custom actions run by the setup host. OnBeforeInstall requires administrator rights,
 * refuses to go on when a release code is already registered, and asks for confirmation when no
 * engine runtime DLL can be found. Install saves any earlier release codes in the state
 * dictionary, writes the new code to the registry, registers the ADO provider and the ODBC
 * drivers, then edits the runtime's configuration file and possibly the services file. Rollback
 * writes the saved codes back, and Uninstall deletes the product keys and unregisters the drivers.
 * Each action first calls LoadParameters, which sets installdir and arch, and ends by writing a
 * timestamped log into the install directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;


namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// RunInstaller(true) lets installer hosts such as InstallUtil or an MSI custom action find
    /// this class and create it by reflection.
    /// </summary>
    [RunInstaller(true)]
    public class TripSqlInstallerActions : Installer
    {
        /// <summary>
        /// Set from the TARGETDIR parameter and forced to end in a backslash, so later code can
        /// append "bin" or "bases" directly.
        /// </summary>
        private string installdir;
        /// <summary>
        /// Holds 64, 32 or 0 as returned by GetTripSystemArch when LoadParameters runs; 0 means
        /// neither runtime DLL was found.
        /// </summary>
        private int arch;
        /// <summary>
        /// Created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Constructors

        /// <summary>
        /// The parameterless form is the one an installer host uses when it creates the class by
        /// reflection.
        /// </summary>
        public TripSqlInstallerActions() : base()
        {
            InitializeComponent();
        }

        public TripSqlInstallerActions(System.ComponentModel.IContainer container)
        {
            // Registering with the container ties this installer's disposal to the container's.
            container.Add(this);
            InitializeComponent();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Tests membership of the built-in Administrators role for the current process token;
        /// under UAC this is true only when the process runs elevated.
        /// </summary>
        private bool IsAdministrator()
        {
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal p = new WindowsPrincipal(user);
            return p.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Counts the client as installed only when the 32-bit classes-root CLSID value is non-null
        /// and non-empty.
        /// </summary>
        private bool IsClientInstalled()
        {
            String s = Win32Registry.GetRegKey32(Win32RegHive.ClassesRoot, "TRIPcom.TdbSession\\CLSID", "");
            return s != null && s.Length > 0;
        }

        /// <summary>
        /// Detection order: the home directory from the 32-bit registry view first, then the
        /// machine PATH. For example, a home of C:\T gives C:\T\bin, and if that folder holds the
        /// 64-bit DLL the result is 64, even when the 32-bit DLL is there too.
        /// </summary>
        private int GetTripSystemArch()
        {
            String trippath = null;
            try
            {
                String home = Win32Registry.GetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsystem", "TDBS_HOME");
                if (home != null && home.Length > 0)
                {
                    // Appends the separator only when it is missing, so both "C:\T" and "C:\T\"
                    // resolve to "C:\T\bin".
                    if (!home.EndsWith("\\"))
                        trippath = home + "\\bin";
                    else
                        trippath = home + "bin";
                    if (Directory.Exists(trippath))
                    {
                        // The 64-bit name is tested first, so a folder holding both DLLs reports
                        // 64.
                        if (File.Exists(trippath + "\\tdbsrtl64.dll"))
                            return 64;
                        if (File.Exists(trippath + "\\tdbsrtl.dll"))
                            return 32;
                    }
                    trippath = null;
                }
                // Falls back to the machine-level PATH, whose entries Path reads without expanding
                // environment names, so an entry written as %VAR%\bin is tested literally.
                if (Path.SystemPath.FindInPath("tdbsrtl64.dll") != null)
                    return 64;
                if (Path.SystemPath.FindInPath("tdbsrtl.dll") != null)
                    return 32;
            }
            catch (Exception) { }
            // Reached when neither DLL is found or when any exception is thrown during detection.
            return 0;
        }

        /// <summary>
        /// Checks four places in turn: the 32-bit and then the 64-bit view of the current vendor
        /// key, then the same two views of the older vendor key. The first non-null value wins, and
        /// if none is found the result is 0.
        /// </summary>
        private int GetInstalledVersion()
        {
            int releasecode = 0;

            String release = Win32Registry.GetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", "RELEASECODE");
            if (release == null)
                release = Win32Registry.GetRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", "RELEASECODE");

            if (release == null)
                release = Win32Registry.GetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\TelraNo\\TRIPsql", "RELEASECODE");
            if (release == null)
                release = Win32Registry.GetRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\TelraNo\\TRIPsql", "RELEASECODE");
            if (release == null)
                return 0;
            // A value that is present but not numeric becomes 1, so it still counts as installed.
            // For example, "2010000" gives 2010000 and "abc" gives 1.
            if (!Int32.TryParse(release, out releasecode))
                releasecode = 1;
            return releasecode;
        }

        /// <summary>
        /// A missing source is logged as a warning and skipped, while any other failure during the
        /// copy still throws. The destination is overwritten.
        /// </summary>
        private void CopyFile(String sourcefile, String destfile)
        {
            FileInfo src = new FileInfo(sourcefile);
            if (!src.Exists)
            {
                ErrorLog.AddWarning(String.Format("Unable to copy {0} to {1} - source file does not exist.", sourcefile, destfile));
                return;
            }
            File.Copy(sourcefile, destfile, true);
        }

        /// <summary>
        /// Runs installdir\bin\x86-64\ or installdir\bin\x86-32\ plus toolname.exe with no window
        /// and returns its exit code. For example, RunTool("InstallOdbc32", false, "-q install")
        /// starts bin\x86-32\InstallOdbc32.exe.
        /// </summary>
        private int RunTool(string toolname, bool _64bit, string args)
        {
            ProcessStartInfo pinfo;
            String path = _64bit ? "bin\\x86-64\\" : "bin\\x86-32\\";

            if (args == null || args.Length == 0)
                pinfo = new ProcessStartInfo(installdir + path + toolname + ".exe");
            else
                pinfo = new ProcessStartInfo(installdir + path + toolname + ".exe", args);

            pinfo.CreateNoWindow = true;
            // UseShellExecute must be false both for the EnvironmentVariables changes and for the
            // output redirection below.
            pinfo.UseShellExecute = false;
            // The working directory is the shared bin folder, not the folder for the chosen
            // architecture.
            pinfo.WorkingDirectory = installdir + "bin";

            // We need to pass along the current path and additionally the directory of the executable.
            string entirepath = installdir + path;
            // The tool's own folder is put ahead of the PATH this process inherited, and the
            // result replaces the child's PATH.
            IDictionary allenv = System.Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process);
            if (allenv.Contains("PATH"))
                entirepath = entirepath + ";" + allenv["PATH"].ToString();
            if (pinfo.EnvironmentVariables.ContainsKey("PATH"))
                pinfo.EnvironmentVariables["PATH"] = entirepath;
            else
                pinfo.EnvironmentVariables.Add("PATH", entirepath);

            pinfo.RedirectStandardOutput = true;

            Process p = Process.Start(pinfo);
            // Standard output is read to the end before WaitForExit; doing it the other way round
            // can hang if the child fills the pipe buffer.
            String s = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (s != null && s.Length > 0)
                ErrorLog.AddInfo(s);
            // The exit code is read before Close, because Close releases the process handle.
            int c = p.ExitCode;
            p.Close();
            return c;
        }

        /// <summary>
        /// On 64-bit Windows the 64-bit registrar runs first; the 32-bit one runs on every OS. An
        /// exception from starting a tool propagates to Install's catch, which makes the install
        /// fail and roll back.
        /// </summary>
        private void InstallOdbc()
        {
            if (Win32OSInfo.Is64BitOperatingSystem())
                 RunTool("InstallOdbc64", true, "-q install");
            RunTool("InstallOdbc32", false, "-q install");
        }

        /// <summary>
        /// Same two tools with the uninstall argument, but any exception is logged as an error so
        /// that the uninstall carries on.
        /// </summary>
        private void UninstallOdbc()
        {
            try
            {
                if (Win32OSInfo.Is64BitOperatingSystem())
                    RunTool("InstallOdbc64", true, "-q uninstall");
                RunTool("InstallOdbc32", false, "-q uninstall");
            }
            catch (Exception ex)
            {
                // If we are here because the user aborted the installation we should not bother him or her with the
                // error message about being unable to unregister the ODBC driver.
                ErrorLog.AddError("Unable to unregister TRIP ODBC driver.", ex);
            }
        }
            
        /// <summary>
        /// Throws when TARGETDIR is absent, which stops whichever action called this.
        /// </summary>
        private void LoadParameters(bool installing)
        {
            if (!Context.Parameters.ContainsKey("TARGETDIR"))
                throw new Exception("TARGETDIR parameter is missing.");
            installdir = Context.Parameters["TARGETDIR"];
            if (!installdir.EndsWith("\\"))
                installdir += "\\";

            arch = GetTripSystemArch();
        }

        /// <summary>
        /// An entry that already has a value is overwritten. Otherwise, if a "#name" comment is
        /// already present, nothing is written. Otherwise the value is added either as a
        /// "#name=value" comment line or as a real entry, depending on asComment.
        /// </summary>
        private void SetRcsNonPrivileged(TripRcs rcs, string name, string value, bool asComment)
        {
            if (rcs.ReadNonPrivilegedEntry(name).Length > 0)
            {
                rcs.WriteNonPrivilegedEntry(name, value);
                return;
            }
            if (rcs.HasNonPrivilegedComment("#" + name, false))
                return;
            if (asComment)
                rcs.WriteNonPrivilegedComment("#" + name + "=" + value);
            else
                rcs.WriteNonPrivilegedEntry(name, value);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Checks rights and loads parameters before the base class raises the BeforeUninstall
        /// event.
        /// </summary>
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            if (!IsAdministrator())
                throw new Exception("Uninstallation of TRIPsql requires administrator privileges.");
            LoadParameters(false);
            base.OnBeforeUninstall(savedState);
        }

        /// <summary>
        /// Order: the base uninstall first, then removing the registry keys, unregistering the ODBC
        /// drivers and the ADO provider, and writing the log last.
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            ErrorLog.AddInfo("Starting uninstallation actions");

            if (!IsAdministrator())
                throw new Exception("Uninstallation of TRIPsql requires administrator privileges.");

            LoadParameters(false);

            base.Uninstall(savedState);

            // Do not remove files here - msi installer will take care of that.
            // Undo any changes made in the config files here.

            #region Remove registry entries

            /* remove TRIPsql version and any parent keys we've created that are empty */
            if (Win32OSInfo.Is64BitOperatingSystem())
            {
                // Each registry view gets its own try block, so a failure in one view is logged as
                // a warning and does not stop the other view from being cleaned.
                try
                {
                    Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo", "TRIPsql");
                    ErrorLog.AddInfo(@"Deleted 32-bit registry key HKLM\SOFTWARE\Bramezo\TRIPsql");
                }
                catch (Exception ex)
                { ErrorLog.AddWarning("Unable to delete 32-bit registry key SOFTWARE\\Bramezo\\TRIPsql", ex); }
                try
                {
                    Win32Registry.DelRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo", "TRIPsql");
                    ErrorLog.AddInfo(@"Deleted 64-bit registry key HKLM\SOFTWARE\Bramezo\TRIPsql");
                }
                catch (Exception ex)
                { ErrorLog.AddWarning("Unable to delete 64-bit registry key SOFTWARE\\Bramezo\\TRIPsql", ex); }
            }
            else
            {
                try
                {
                    // DeleteSubKey throws when the key is missing or still has subkeys; both cases
                    // end up as a logged warning.
                    Registry.LocalMachine.DeleteSubKey("SOFTWARE\\Bramezo\\TRIPsql");
                    ErrorLog.AddInfo(@"Deleted registry key HKLM\SOFTWARE\Bramezo\TRIPsql");
                }
                catch (Exception ex)
                { ErrorLog.AddWarning("Unable to delete registry key SOFTWARE\\Bramezo\\TRIPsql", ex);  }
            }

            // If none of our other products seem to be installed then remove the "TelraNo" key.
            try
            {
                // The older vendor key is deleted only when it has no subkeys left. Any exception
                // here is ignored without being logged.
                String[] subkeys = Win32Registry.GetRegSubKeys32(Win32RegHive.LocalMachine, "SOFTWARE\\TelraNo");
                if (subkeys == null || subkeys.Length == 0)
                {
                    Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, "SOFTWARE", "TelraNo");
                    ErrorLog.AddInfo(@"Deleted 32-bit registry key HKLM\SOFTWARE\TelraNo");
                }
            }
            catch (Exception) { }
            // Same empty-key check and delete, done for the 64-bit registry view.
            if (Win32OSInfo.Is64BitOperatingSystem())
                try
                {
                    string[] subkeys = Win32Registry.GetRegSubKeys64(Win32RegHive.LocalMachine, "SOFTWARE\\TelraNo");
                    if (subkeys == null || subkeys.Length == 0)
                    {
                        Win32Registry.DelRegKey64(Win32RegHive.LocalMachine, "SOFTWARE", "TelraNo");
                        ErrorLog.AddInfo(@"Deleted 64-bit registry key HKLM\SOFTWARE\TelraNo");
                    }
                }
                catch (Exception) { }

            #endregion

            // Unload ODBC driver
            UninstallOdbc();

            // Undoes both ADO provider registrations that Install made with AddToMachineConfig and
            // AddToAssemblyFolders.
            AdoHelper.RemoveFromMachineConfig();
            AdoHelper.RemoveFromAssemblyFolders();

            ErrorLog.AddInfo("UNINSTALL COMPLETE");
            // The log name follows the pattern uninstall_yyyyMMdd-hhmmss.log and is written into
            // the install directory.
            ErrorLog.WriteFile(String.Format("{0}uninstall_{1}.log", installdir, DateTime.Now.ToString("yyyyMMdd-hhmmss")));
            if (ErrorLog.HasWarningsOrErrors)
                ErrorLog.Show(true);
        }

        /// <summary>
        /// Restores the release codes that Install saved. If no earlier value was saved, as on a
        /// first install, nothing is written back, and the new code stays in the registry.
        /// </summary>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            uint releasecode;

            String release;
            
            LoadParameters(false);

            base.Rollback(savedState);

            // The count taken here lets the log window be shown only when the rollback itself
            // added warnings or errors.
            int oldwarningcount = ErrorLog.WarningAndErrorCount;
            ErrorLog.SetCheckpoint();
            ErrorLog.AddInfo("Starting rollback due to installation failure");

            try
            {
                // Undo registry changes made

                #region Rollback registry

                if (Win32OSInfo.Is64BitOperatingSystem())
                {
                    // RELEASECODE_32 and RELEASECODE_64 exist only when Install found a non-empty
                    // earlier value in that view.
                    if (savedState.Contains("RELEASECODE_32"))
                    {
                        release = savedState["RELEASECODE_32"].ToString();
                        // A numeric string such as "2009000" is written back as a number; a string
                        // such as "beta" is written back as text.
                        if (UInt32.TryParse(release, out releasecode))
                            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", true, "RELEASECODE", releasecode);
                        else
                            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", true, "RELEASECODE", release);
                        ErrorLog.AddInfo(@"Restored 32-bit registry key values");
                    }
                    if (savedState.Contains("RELEASECODE_64"))
                    {
                        release = savedState["RELEASECODE_64"].ToString();
                        if (UInt32.TryParse(release, out releasecode))
                            Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", true, "RELEASECODE", releasecode);
                        else
                            Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", true, "RELEASECODE", release);
                        ErrorLog.AddInfo(@"Restored 64-bit registry key values");
                    }
                }
                else
                {
                    // On a 32-bit OS the saved value is used only if the product key can still be
                    // opened; otherwise release stays null and nothing is written.
                    if (savedState.Contains("RELEASECODE"))
                    {
                        // On 32-bit Windows the value in savedState is written back while the
                        // key is there.
                        release = null;
                        RegistryKey key = null;
                        try
                        {
                            key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Bramezo\\TRIPsql");
                            if (key != null)
                                release = savedState["RELEASECODE"].ToString();
                        }
                        catch (Exception) { release = null; }
                        finally
                        {
                            if (key != null)
                                key.Close();
                        }
                        if (release != null && release.Length > 0)
                        {
                            // CreateSubKey opens the key writable whether or not it already
                            // exists.
                            key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Bramezo\\TRIPsql");
                            if (UInt32.TryParse(release, out releasecode))
                                key.SetValue("RELEASECODE", releasecode, RegistryValueKind.DWord);
                            else
                                key.SetValue("RELEASECODE", release);
                            key.Close();
                            ErrorLog.AddInfo(@"Restored registry key values");
                        }
                    }
                }
                #endregion

                ErrorLog.AddInfo("ROLLBACK COMPLETED");
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a failing rollback still writes the
                // log below.
                ErrorLog.AddError(String.Format(@"ROLLBACK FAILED with exception + {0}: {1}", ex.GetType().Name, ex.Message), ex);
            }
            ErrorLog.WriteFile(String.Format("{0}failed-install_{1}.log", installdir, DateTime.Now.ToString("yyyyMMdd-hhmmss")));
            if (oldwarningcount < ErrorLog.WarningAndErrorCount)
                ErrorLog.Show(false);
        }

        /// <summary>
        /// Three gates, in this order: administrator rights, no registered release code (any
        /// non-zero value, including the 1 given for non-numeric text), and user confirmation when
        /// no runtime is detected. An InstallException thrown here stops the install before Install
        /// runs.
        /// </summary>
        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            if (!IsAdministrator())
                throw new InstallException("Installation of TRIPsql requires administrator privileges.");

            if (GetInstalledVersion() > 0)
                throw new InstallException("You have an older TRIPsql installation on this machine.\r\nPlease uinstall it before proceeding!");

            // Check if we have local TRIPsystem files installed.
            int tripsystem = GetTripSystemArch();
            if (tripsystem == 0)
            {
                String msg = "TRIPsystem could not be detected.";
                msg += "\r\nThe SQL Engine will not be installed on this machine.";
                // Any answer other than OK aborts the install, and that includes closing the box.
                if (DialogResult.OK != TopMessageBox.Show(msg, "Confirm Partial Install", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
                    throw new InstallException("Installation aborted as per user request.");
            }
            base.OnBeforeInstall(savedState);
        }

        /// <summary>
        /// Adds a "# name=value" comment only when the configuration has neither an entry nor a
        /// comment for that name.
        /// </summary>
        private void WriteCommentedNonPrivileged(TripRcs rcs, String logicalname, String value)
        {
            if (!rcs.HasNonPrivilegedEntry(logicalname) && !rcs.HasNonPrivilegedComment(logicalname, false))
                rcs.WriteNonPrivilegedComment(String.Format("# {0}={1}", logicalname, value));
        }

        /// <summary>
        /// Any exception after the administrator check is logged as fatal and rethrown, so that the
        /// installer host calls Rollback.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            #region Pre installation checks

            ErrorLog.AddInfo("Starting installation actions");

            if (!IsAdministrator())
                throw new Exception("Installation of TRIPsql requires administrator privileges.");

            #endregion

            try
            {
                LoadParameters(true);
                base.Install(stateSaver);

                #region Modify GUI version number in registry

                // On 64-bit Windows the release code is written to both the 32-bit and the 64-bit
                // registry views.
                if (Win32OSInfo.Is64BitOperatingSystem())
                {
                    // TRIPsql is a 32-bit product.
                    // We need to place information about the product in both the 32-bit and 64-bit parts of the registry.
                    // (the actual system of which ODBC driver to use will be determined from the application itself [TRIPstudio.exe])
                    ErrorLog.AddInfo(@"Modifying 32 and 64-bit sections of registry");
                    String release;

                    // First we retrieve any existing registered version to add as rollback info
                    release = null;
                    // The earlier values are read before they are overwritten. Only non-empty
                    // values go into stateSaver, which the host later passes to Rollback and
                    // Uninstall as savedState.
                    try
                    {
                        release = Win32Registry.GetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", "RELEASECODE");
                    }
                    catch (Exception) { release = null; }
                    if (release != null && release.Length > 0)
                        stateSaver.Add("RELEASECODE_32", release);
                    release = null;
                    try
                    {
                        release = Win32Registry.GetRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", "RELEASECODE");
                    }
                    catch (Exception) { release = null; }
                    if (release != null && release.Length > 0)
                        stateSaver.Add("RELEASECODE_64", release);

                    // VerInfo.RELEASECODE is a uint, 2010000.
                    Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", true, "RELEASECODE", VerInfo.RELEASECODE);
                    Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsql", true, "RELEASECODE", VerInfo.RELEASECODE);
                }
                else
                {
                    ErrorLog.AddInfo(@"Modifying sections of registry (32-bit only)");
                    String release;
                    release = null;
                    RegistryKey key = null;
                    try
                    {
                        // A missing value reads as "", and that is not saved, so Rollback has
                        // nothing to restore for it.
                        key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Bramezo\\TRIPsql");
                        if (key != null)
                            release = key.GetValue("RELEASECODE", "").ToString();
                    }
                    catch (Exception) { release = null; }
                    finally
                    {
                        if (key != null)
                            key.Close();
                    }
                    if (release != null && release.Length > 0)
                        stateSaver.Add("RELEASECODE", release);

                    // Stored as a DWORD, matching the numeric branch Rollback uses when it writes
                    // a value back.
                    key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Bramezo\\TRIPsql");
                    key.SetValue("RELEASECODE", VerInfo.RELEASECODE, RegistryValueKind.DWord);
                    key.Close();
                }


                #endregion
                // A failure in the ADO or ODBC registration falls through to the catch below and
                // triggers a rollback.
                AdoHelper.AddToMachineConfig();
                AdoHelper.AddToAssemblyFolders(installdir + "bin\\");

                // Install ODBC drivers
                InstallOdbc();

                // The configuration edits below run only when the runtime's configuration file
                // exists.
                TripRcs rcs = new TripRcs();
                if (rcs.Exists)
                {
                    ErrorLog.AddInfo(@"Configuring TRIPsystem for SQL Engine use");

                    // delete any configuration that mention the file name "sqlengine.dll" for a logicalname
                    // that is not TRIPSQL_ENGINE
                    String[] logicalnames = rcs.GetNonPrivilegedSymbolByValue("sqlengine.dll", false);
                    foreach (String logicalname in logicalnames)
                        if (!logicalname.ToUpper().Equals("TRIPSQL_ENGINE"))
                        {
                            rcs.DeleteNonPrivilegedEntry(logicalname);
                            rcs.DeleteFromNonPrivilegedList("TDBS_ASELIBS", logicalname, ',', true);
                        }

                    // Set our logical name to point at our sqlengine
                    if (64 == GetTripSystemArch())
                        rcs.WriteNonPrivilegedEntry("TRIPSQL_ENGINE", installdir +  "bin\\x86-64\\sqlengine.dll");
                    else
                        rcs.WriteNonPrivilegedEntry("TRIPSQL_ENGINE", installdir + "bin\\x86-32\\sqlengine.dll");

                    // For example, "A,B" becomes "A,B,TRIPSQL_ENGINE", an empty value becomes
                    // "TRIPSQL_ENGINE", and a list that already contains the name in any case is
                    // kept unchanged.
                    String aselibs = rcs.ReadNonPrivilegedEntry("TDBS_ASELIBS");
                    if (aselibs.Length > 0)
                    {
                        if (aselibs.IndexOf("TRIPSQL_ENGINE", StringComparison.CurrentCultureIgnoreCase) < 0)
                        {
                            aselibs += ",";
                            aselibs += "TRIPSQL_ENGINE";
                        }
                    }
                    else
                        aselibs = "TRIPSQL_ENGINE";
                    rcs.WriteNonPrivilegedEntry("TDBS_ASELIBS", aselibs);

                    // Clean up any existing and obviously useless SQL configurations
                    #region Configure TRIPsystem.rcs file
                    bool validBasesDirectory = false;
                    // The configured bases folder is kept only if it exists and holds at least one
                    // *.BAF file in any subfolder. An empty or malformed path makes DirectoryInfo
                    // throw an ArgumentException, and that path is replaced with installdir\bases.
                    String tripbases = rcs.ReadNonPrivilegedEntry("TRIPSQL_BASES");
                    DirectoryInfo tripbasesInfo = null;
                    try
                    {
                        tripbasesInfo = new DirectoryInfo(tripbases);
                    }
                    catch (ArgumentException) { tripbasesInfo = null; }
                    if (tripbasesInfo != null && tripbasesInfo.Exists)
                    {
                        // Searching all subdirectories can throw, for example on a folder it may
                        // not read; such an exception reaches the outer catch and fails the
                        // install.
                        FileInfo[] baffiles = tripbasesInfo.GetFiles("*.BAF", SearchOption.AllDirectories);
                        if (baffiles != null && baffiles.Length > 0)
                            validBasesDirectory = true;
                    }
                    if (!validBasesDirectory)
                    {
                        rcs.WriteNonPrivilegedEntry("TRIPSQL_BASES", installdir + "bases");
                        ErrorLog.AddInfo(String.Format("Reassigned TRIPSQL_BASES from \"{0}\" to \"{1}\".", tripbases, installdir + "bases"));
                    }
                    else
                        ErrorLog.AddWarning(String.Format("Keeping TRIPSQL_BASES assigned to \"{0}\".", tripbases));

                    // These defaults are written only when the entry is absent, so values that are
                    // already set are kept.
                    if (!rcs.HasNonPrivilegedEntry("SQL_BATCHINDEX"))
                        rcs.WriteNonPrivilegedEntry("SQL_BATCHINDEX", "0");
                    if (!rcs.HasNonPrivilegedEntry("SQL_LAZYINDEX"))
                        rcs.WriteNonPrivilegedEntry("SQL_LAZYINDEX", "1");
                    if (!rcs.HasNonPrivilegedEntry("SQL_SELECTTEXT"))
                        rcs.WriteNonPrivilegedEntry("SQL_SELECTTEXT", "0");
                    if (!rcs.HasNonPrivilegedEntry("SQL_SELECTBLOB"))
                        rcs.WriteNonPrivilegedEntry("SQL_SELECTBLOB", "0");
                    ErrorLog.AddInfo("Saving updated TRIPsystem configuration file");
                    rcs.SaveAndBackup();

                    #endregion
                }

                // The services entry, port 23457 over TCP, is added only when no runtime DLL was
                // detected. ServicesFile.Add does nothing if that name is already listed, copies
                // the file to services.old before writing, and throws if the file is missing.
                if (arch == 0)
                    // Unless TRIPsystem is installed we need to ensure that the
                    //  pctdbs port is assigned
                    ServicesFile.Add("pctdbs", 23457, "tcp", "TRIP client access");

                ErrorLog.AddInfo("INSTALLATION COMPLETED");
                ErrorLog.WriteFile(String.Format("{0}install_{1}.log", installdir, DateTime.Now.ToString("yyyyMMdd-hhmmss")));
                if (ErrorLog.HasWarningsOrErrors)
                    ErrorLog.Show(true);
            }
            catch (Exception ex1)
            {
                // After the log is written and shown, the exception is rethrown so that the
                // installer host carries out the rollback.
                ErrorLog.AddFatal("INSTALLATION FAILED", ex1);
                ErrorLog.WriteFile(String.Format("{0}install_{1}.log", installdir, DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                ErrorLog.Show(false);

                // We need to ensure that a rollback will be carried out
                // => we need to throw an exception to be caught by the user.
                throw ex1;
            }
        }
        #endregion

        /// <summary>
        /// Disposes the components container only when called with disposing set to true, then lets
        /// the base Installer dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
