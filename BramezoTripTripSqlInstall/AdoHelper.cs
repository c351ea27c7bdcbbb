/*
 * Installs and removes the provider's registration in two places. The first is an add element
 * under DbProviderFactories in the machine.config of the runtime running this code, keyed by the
 * invariant name. The second is a TRIPsql key under AssemblyFolders holding the install directory,
 * written to both registry views on 64-bit Windows. The add methods replace any earlier entry and
 * let failures propagate. The remove methods save only when an entry was found and log a failure
 * as a warning instead of throwing. Each change is logged through ErrorLog.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;
using Bramezo.Trip.Ado.Sql;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// Registers the TRIPsql ADO.NET provider with the .NET Framework: in machine.config for
    /// DbProviderFactories, and under AssemblyFolders for Visual Studio.
    /// </summary>
    static class AdoHelper
    {
        /// <summary>
        /// The add element's invariant attribute and the XPath lookup in RemoveEntry both use this,
        /// so they always agree.
        /// </summary>
        private const string INVARIANT = "Bramezo.Trip.Ado.Sql";
        private const string ASSEMBLYFOLDERS = "SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders";

        /// <summary>
        /// Adds the provider to system.data/DbProviderFactories of the running runtime's
        /// machine.config, replacing an earlier entry.
        /// </summary>
        public static void AddToMachineConfig()
        {
            XmlDocument doc = LoadMachineConfig();
            XmlElement factories = GetFactories(doc);
            // Removing first keeps a rerun from leaving two entries with the same invariant.
            RemoveEntry(factories);
            XmlElement add = doc.CreateElement("add");
            add.SetAttribute("name", "TRIPsql Data Provider");
            add.SetAttribute("invariant", INVARIANT);
            add.SetAttribute("description", ".NET Framework Data Provider for TRIPsql");
            // Names the factory type of the assembly this installer references.
            add.SetAttribute("type", typeof(TripSqlProviderFactory).AssemblyQualifiedName);
            factories.AppendChild(add);
            // Saved back to the file it was loaded from, which needs write access to it.
            doc.Save(RuntimeEnvironment.SystemConfigurationFile);
            ErrorLog.AddInfo("Registered the TRIPsql data provider in " + RuntimeEnvironment.SystemConfigurationFile);
        }

        public static void RemoveFromMachineConfig()
        {
            try
            {
                XmlDocument doc = LoadMachineConfig();
                if (RemoveEntry(GetFactories(doc)))
                {
                    doc.Save(RuntimeEnvironment.SystemConfigurationFile);
                    ErrorLog.AddInfo("Removed the TRIPsql data provider from " + RuntimeEnvironment.SystemConfigurationFile);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.AddWarning("Unable to remove the TRIPsql data provider from machine.config", ex);
            }
        }

        public static void AddToAssemblyFolders(string dir)
        {
            Win32Registry.SetRegKey32(Win32RegHive.LocalMachine, ASSEMBLYFOLDERS + "\\TRIPsql", true, "", dir);
            // The 32-bit view is always written; the 64-bit view is written as well on 64-bit
            // Windows, so processes of either bitness see the folder.
            if (Win32OSInfo.Is64BitOperatingSystem())
                Win32Registry.SetRegKey64(Win32RegHive.LocalMachine, ASSEMBLYFOLDERS + "\\TRIPsql", true, "", dir);
            ErrorLog.AddInfo("Added " + dir + " to AssemblyFolders");
        }

        public static void RemoveFromAssemblyFolders()
        {
            try
            {
                Win32Registry.DelRegKey32(Win32RegHive.LocalMachine, ASSEMBLYFOLDERS, "TRIPsql");
                if (Win32OSInfo.Is64BitOperatingSystem())
                    Win32Registry.DelRegKey64(Win32RegHive.LocalMachine, ASSEMBLYFOLDERS, "TRIPsql");
                ErrorLog.AddInfo("Removed TRIPsql from AssemblyFolders");
            }
            catch (Exception ex)
            {
                ErrorLog.AddWarning("Unable to remove TRIPsql from AssemblyFolders", ex);
            }
        }

        private static XmlDocument LoadMachineConfig()
        {
            XmlDocument doc = new XmlDocument();
            // Keeps the file's whitespace, so saving changes only the edited element and leaves
            // the layout of the rest as it was.
            doc.PreserveWhitespace = true;
            doc.Load(RuntimeEnvironment.SystemConfigurationFile);
            return doc;
        }

        /// <summary>
        /// Returns system.data/DbProviderFactories, creating what is missing.
        /// </summary>
        private static XmlElement GetFactories(XmlDocument doc)
        {
            XmlElement parent = doc.DocumentElement;
            // Walks down each level and creates it if missing: with no system.data element, both
            // it and DbProviderFactories are added under the root.
            foreach (string name in new string[] { "system.data", "DbProviderFactories" })
            {
                // The indexer returns the first child element with that name, or null.
                XmlElement child = parent[name];
                if (child == null)
                    child = (XmlElement)parent.AppendChild(doc.CreateElement(name));
                parent = child;
            }
            return parent;
        }

        private static bool RemoveEntry(XmlElement factories)
        {
            // Only the first entry with this invariant is removed.
            XmlNode entry = factories.SelectSingleNode("add[@invariant='" + INVARIANT + "']");
            if (entry != null)
                factories.RemoveChild(entry);
            // Tells RemoveFromMachineConfig whether the document changed and needs saving.
            return entry != null;
        }
    }
}
