using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// This is a utility class for modifying the Windows PATH environment variable.
    /// </summary>
    class Path
    {
        /// <summary>
        /// One instance per environment, created lazily on first access and shared for the rest of
        /// the process, so edits made through either property accumulate until Save or Rollback.
        /// </summary>
        private static Path m_sysPath;
        private static Path m_userPath;
        
        /// <summary>
        /// Set by any edit that changes the list; Save writes to the registry only while this is
        /// true.
        /// </summary>
        private bool m_modified;
        private RegistryKey m_envkey;
        private string m_strPath;
        private List<String> m_pathList;

        /// <summary>
        /// A private constructor that opens either the system or the user environment
        /// </summary>
        private Path(bool sysPath)
        {
            // Both keys are opened writable, so Save can write the edited PATH back.
            if (sysPath)
                m_envkey = Registry.LocalMachine.OpenSubKey(
                  "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment", true);
            else
                m_envkey = Registry.CurrentUser.OpenSubKey("Environment", true);
            // Reads the raw value so entries such as %SystemRoot% stay unexpanded and are written
            // back unchanged; a missing value reads as an empty string.
            m_strPath = (string)m_envkey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            // An empty or trailing-semicolon PATH yields empty elements, which are kept and
            // rejoined as they were.
            m_pathList = new List<String>(m_strPath.Split(';'));
        }

        public static Path SystemPath
        {
            get
            {
                if (m_sysPath == null)
                    m_sysPath = new Path(true);
                return m_sysPath;
            }
        }

        public static Path UserPath
        {
            get
            {
                if (m_userPath == null)
                    m_userPath = new Path(false);
                return m_userPath;
            }
        }

        /// <summary>
        /// Added shortcut for setting the value of the PATH environment variable
        /// </summary>
        public string PATH
        {
            get
            {
                return m_strPath;
            }
            set
            {
                m_strPath = value;
                m_pathList = new List<String>(m_strPath.Split(';'));
                m_modified = true;
            }
        }

        /// <summary>
        /// Appends the element unless it is already present, compared case-insensitively; a
        /// duplicate leaves the path and the modified flag untouched.
        /// </summary>
        public void Add(string pathElement)
        {
            foreach(string thispath in m_pathList)
                if (thispath != null && thispath.Equals(pathElement, StringComparison.CurrentCultureIgnoreCase))
                    return;
            m_pathList.Add(pathElement);
            m_strPath = String.Join(";", m_pathList.ToArray());
            m_modified = true;
        }

        /// <summary>
        /// Same duplicate rule as Add, but the new element goes first so it is searched before
        /// every existing folder.
        /// </summary>
        public void Insert(string pathElement)
        {
            foreach (string thispath in m_pathList)
                if (thispath != null && thispath.Equals(pathElement, StringComparison.CurrentCultureIgnoreCase))
                    return;
            m_pathList.Insert(0, pathElement);
            m_strPath = String.Join(";", m_pathList.ToArray());
            m_modified = true;
        }

        /// <summary>
        /// Removes every case-insensitive match, not just the first, and returns whether anything
        /// went.
        /// </summary>
        public bool Remove(string pathElement)
        {
            bool anythingremoved = false;
            // Walks backwards so RemoveAt does not shift the indexes still to be visited.
            for (int i = m_pathList.Count - 1; i >= 0; i--)
            {
                string thispath = m_pathList[i];
                if (thispath.Equals(pathElement, StringComparison.CurrentCultureIgnoreCase))
                {
                    m_pathList.RemoveAt(i);
                    anythingremoved = true;
                }
            }
            if (anythingremoved)
            {
                m_strPath = String.Join(";", m_pathList.ToArray());
                m_modified = true;
            }
            return anythingremoved;
        }

        /// <summary>
        /// Searches the path for the filename and returns the first folder found.
        /// </summary>
        /// <param name="filename">The filename to find</param>
        /// <returns>The folder containing the filename or null if not found.</returns>
        public string FindInPath(string filename)
        {
            foreach (string folder in m_pathList)
                if (File.Exists(folder + "\\" + filename))
                    return folder;
            return null;
        }

        /// <summary>
        /// Saves the path if there's been a modification
        /// </summary>
        /// <returns>true if path has been modified, false otherwise</returns>
        public bool Save()
        {
            if (m_modified)
            {
                m_envkey.SetValue("Path", m_strPath, RegistryValueKind.ExpandString);
                m_modified = false;
                Win32Notifications.EnvironmentChanged();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same as Save, but any failure while writing or notifying is swallowed and reported as
        /// false.
        /// </summary>
        public bool SaveNoFail()
        {
            try
            {
                if (m_modified)
                {
                    m_envkey.SetValue("Path", m_strPath, RegistryValueKind.ExpandString);
                    m_modified = false;
                    Win32Notifications.EnvironmentChanged();
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Reloads the path from the registry storage, discarding unsaved modifications.
        /// </summary>
        public void Rollback()
        {
            m_strPath = (string)m_envkey.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);
            m_pathList = new List<String>(m_strPath.Split(';'));
            m_modified = false;
        }

        /// <summary>
        /// Usefull for deleting files that was installed to the PATH, but
        /// that was never uninstalled due to shortcommings in the installation.
        /// </summary>
        public void DeleteFromPath(string[] filenames, bool allmustexist)
        {
            bool modified = false;
            bool fileexists = false;
            for (int i = m_pathList.Count - 1; i >= 0; i--)
            {
                string thispath = m_pathList[i];
                // Any folder whose path contains "system32" or "windows", in any case, is skipped
                // even when it holds the files.
                if (thispath.ToLower().Contains("system32") || thispath.ToLower().Contains("windows"))
                    continue; // don't touch paths to Windows installed programs
                // With allmustexist every file must be present; the do-while checks at least the
                // first name, so an empty array throws here.
                if (allmustexist)
                {
                    int nameindex = 0;
                    do
                    {
                        fileexists = File.Exists(thispath + "\\" + filenames[nameindex]);
                        nameindex++;
                    }
                    while (fileexists && nameindex < filenames.Length);
                }
                else
                {
                    // Otherwise one matching file is enough; an empty array removes nothing.
                    fileexists = false;
                    for (int nameindex=0; !fileexists && nameindex<filenames.Length; nameindex++)
                        fileexists = File.Exists(thispath + "\\" + filenames[nameindex]);
                }
                if (fileexists)
                {
                    m_pathList.RemoveAt(i);
                    modified = true;
                }
            }
            if (modified)
            {
                m_strPath = String.Join(";", m_pathList.ToArray());
                m_modified = true;
            }
        }
    }
}
