using System;
using System.Collections.Generic;
using System.IO;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// TRIPsystem's resource file, TRIPsystem.rcs in the TDBS_HOME folder. Its lines are
    /// NAME=value entries and # comments, grouped in sections; the installer works in the
    /// [NonPrivileged] section and leaves the other lines as they are.
    /// </summary>
    class TripRcs
    {
        private const string SECTION = "[NonPrivileged]";

        private string m_file;
        private List<string> m_lines = new List<string>();

        public TripRcs()
        {
            string home = Win32Registry.GetRegKey32(Win32RegHive.LocalMachine, "SOFTWARE\\Bramezo\\TRIPsystem", "TDBS_HOME");
            if (home != null && home.Length > 0)
            {
                m_file = (home.EndsWith("\\") ? home : home + "\\") + "TRIPsystem.rcs";
                if (File.Exists(m_file))
                    m_lines.AddRange(File.ReadAllLines(m_file));
            }
        }

        public bool Exists
        {
            get { return m_file != null && File.Exists(m_file); }
        }

        /// <summary>
        /// Returns the value of the entry, or "" when there is none.
        /// </summary>
        public string ReadNonPrivilegedEntry(string name)
        {
            int i = FindEntry(name);
            return i < 0 ? "" : m_lines[i].Substring(m_lines[i].IndexOf('=') + 1).Trim();
        }

        public bool HasNonPrivilegedEntry(string name)
        {
            return FindEntry(name) >= 0;
        }

        public void WriteNonPrivilegedEntry(string name, string value)
        {
            int i = FindEntry(name);
            if (i >= 0)
                m_lines[i] = name + "=" + value;
            else
                m_lines.Insert(SectionEnd(true), name + "=" + value);
        }

        public void DeleteNonPrivilegedEntry(string name)
        {
            int i = FindEntry(name);
            if (i >= 0)
                m_lines.RemoveAt(i);
        }

        /// <summary>
        /// Tells whether a comment line of the section holds the text (exact: is the text).
        /// </summary>
        public bool HasNonPrivilegedComment(string text, bool exact)
        {
            for (int i = SectionStart(); i >= 0 && i < SectionEnd(false); i++)
                if (m_lines[i].TrimStart().StartsWith("#") && Matches(m_lines[i].Trim(), text, exact))
                    return true;
            return false;
        }

        public void WriteNonPrivilegedComment(string comment)
        {
            m_lines.Insert(SectionEnd(true), comment);
        }

        /// <summary>
        /// Returns the names of the entries whose value holds the text (exact: is the text).
        /// </summary>
        public string[] GetNonPrivilegedSymbolByValue(string value, bool exact)
        {
            List<string> names = new List<string>();
            for (int i = SectionStart(); i >= 0 && i < SectionEnd(false); i++)
            {
                string name = EntryName(m_lines[i]);
                if (name != null && Matches(ReadNonPrivilegedEntry(name), value, exact))
                    names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Removes an item from an entry that holds a list of items.
        /// </summary>
        public void DeleteFromNonPrivilegedList(string name, string item, char separator, bool ignoreCase)
        {
            List<string> items = new List<string>(ReadNonPrivilegedEntry(name).Split(separator));
            int removed = items.RemoveAll(s => String.Compare(s.Trim(), item, ignoreCase) == 0);
            if (removed > 0)
                WriteNonPrivilegedEntry(name, String.Join(separator.ToString(), items.ToArray()));
        }

        /// <summary>
        /// Writes the file, keeping the old one as TRIPsystem.rcs.bak.
        /// </summary>
        public void SaveAndBackup()
        {
            File.Copy(m_file, m_file + ".bak", true);
            File.WriteAllLines(m_file, m_lines.ToArray());
        }

        private static bool Matches(string text, string pattern, bool exact)
        {
            if (exact)
                return String.Compare(text, pattern, true) == 0;
            return text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string EntryName(string line)
        {
            int eq = line.IndexOf('=');
            if (line.TrimStart().StartsWith("#") || eq < 0)
                return null;
            return line.Substring(0, eq).Trim();
        }

        private int FindEntry(string name)
        {
            for (int i = SectionStart(); i >= 0 && i < SectionEnd(false); i++)
                if (String.Compare(EntryName(m_lines[i]), name, true) == 0)
                    return i;
            return -1;
        }

        /// <summary>
        /// Index of the section's first line, or -1 when the file has no such section.
        /// </summary>
        private int SectionStart()
        {
            int i = m_lines.FindIndex(l => String.Compare(l.Trim(), SECTION, true) == 0);
            return i < 0 ? -1 : i + 1;
        }

        /// <summary>
        /// Index after the section's last line; create adds the section when it is missing.
        /// </summary>
        private int SectionEnd(bool create)
        {
            int i = SectionStart();
            if (i < 0)
            {
                if (!create)
                    return -1;
                m_lines.Add(SECTION);
                return m_lines.Count;
            }
            while (i < m_lines.Count && !m_lines[i].TrimStart().StartsWith("["))
                i++;
            return i;
        }
    }
}
