using System;
using System.Collections.Generic;
using System.IO;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// This class encapsulates the %WINDIR%\System32\drivers\etc\services file.
    /// </summary>
    public class ServicesFile
    {
        /// <summary>
        /// Adds an entry to the services file if the file exists and no entry for the
        /// given servicename exists already.
        /// </summary>
        /// <param name="servicename">Name of the service for the command prompt</param>
        /// <param name="port">Numeric port identifier</param>
        /// <param name="protocol">Protocol string - must be tcp or udp</param>
        /// <param name="comment">Whats added to the end of the added line if the service is added, but no
        /// comment symbol will be added by this function.</param>
        public static void Add(String servicename, int port, string protocol, string comment)
        {
            // Throws when the file is missing; a missing windir makes the path start at the drive
            // root.
            string windir = System.Environment.GetEnvironmentVariable("windir");
            string file = windir + "\\System32\\drivers\\etc\\services";
            if (!File.Exists(file))
                throw new Exception("Unable to locate services file - cannot configure pctdbs port!");

            bool alreadyexists = false;
            String[] oldlines = File.ReadAllLines(file);
            foreach (String line in oldlines)
                if (line.Trim().Split(' ', '\t')[0] == servicename)
                {
                    alreadyexists = true;
                    break;
                }
            if (alreadyexists)
                return;
            List<String> newlines = new List<String>(oldlines.Length+1);
            foreach (String line in oldlines)
                newlines.Add(line);
            newlines.Add(String.Format("{0}          {1}/{2}                           #{3}", servicename, port, protocol, comment));
            // A copy of the previous contents is kept as services.old, overwritten on each run,
            // before the file is rewritten.
            File.Copy(file, String.Format("{0}.old", file), true);
            File.WriteAllLines(file, newlines.ToArray());
        }
    }
}
