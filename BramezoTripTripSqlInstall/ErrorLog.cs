/*
 * Keeps an in-memory, append-only log of installer messages with a severity for each entry; the
 * log can be written whole to a file or shown from a checkpoint onward in a topmost message box.
 * Each Add* method goes through Add, which appends to two parallel lists, so index i in one
 * matches index i in the other. SetCheckpoint only records the current count, so calling it before
 * a group of actions limits Show to what those actions logged, while WriteFile and
 * WarningAndErrorCount still cover the whole log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// Collects what the installer actions did, writes it to a log file and shows it to the user.
    /// </summary>
    static class ErrorLog
    {
        private enum Severity { INFO, WARNING, ERROR, FATAL }

        private static List<string> m_entries = new List<string>();
        private static List<Severity> m_severities = new List<Severity>();
        /// <summary>
        /// Index in m_entries where Show starts; it stays 0 until SetCheckpoint is called.
        /// </summary>
        private static int m_checkpoint = 0;

        public static void AddInfo(string text)
        {
            Add(Severity.INFO, text, null);
        }

        public static void AddWarning(string text)
        {
            Add(Severity.WARNING, text, null);
        }

        public static void AddWarning(string text, Exception ex)
        {
            Add(Severity.WARNING, text, ex);
        }

        public static void AddError(string text, Exception ex)
        {
            Add(Severity.ERROR, text, ex);
        }

        public static void AddFatal(string text, Exception ex)
        {
            Add(Severity.FATAL, text, ex);
        }

        /// <summary>
        /// The dialog shows the entries added after this call.
        /// </summary>
        public static void SetCheckpoint()
        {
            m_checkpoint = m_entries.Count;
        }

        public static int WarningAndErrorCount
        {
            // Counts WARNING, ERROR and FATAL entries over the whole log, ignoring the checkpoint.
            get { return m_severities.FindAll(s => s != Severity.INFO).Count; }
        }

        public static bool HasWarningsOrErrors
        {
            get { return WarningAndErrorCount > 0; }
        }

        public static void WriteFile(string path)
        {
            File.WriteAllLines(path, m_entries.ToArray());
        }

        /// <summary>
        /// Shows the entries since the checkpoint; completed tells whether the actions went
        /// through despite the warnings.
        /// </summary>
        public static void Show(bool completed)
        {
            StringBuilder text = new StringBuilder();
            // Starts at the checkpoint, so with none set the whole log is shown; if nothing was
            // added since the checkpoint, the box opens with empty text.
            for (int i = m_checkpoint; i < m_entries.Count; i++)
                text.AppendLine(m_entries[i]);
            TopMessageBox.Show(text.ToString(),
                completed ? "TRIPsql setup completed with warnings" : "TRIPsql setup failed",
                MessageBoxButtons.OK, completed ? MessageBoxIcon.Warning : MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1);
        }

        private static void Add(Severity severity, string text, Exception ex)
        {
            if (ex != null)
                text += String.Format(" ({0}: {1})", ex.GetType().Name, ex.Message);
            // The severity is padded to 7 characters, the length of WARNING, so the texts line up,
            // as in "INFO    Copied" and "ERROR   Copy failed (IOException: ...)". TrimEnd runs
            // after the exception is appended, so it also trims the end of the exception message.
            m_entries.Add(String.Format("{0:yyyy-MM-dd HH:mm:ss} {1,-7} {2}", DateTime.Now, severity, text.TrimEnd()));
            m_severities.Add(severity);
        }
    }
}
