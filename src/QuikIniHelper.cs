using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuikLauncher
{
    /// <summary>
    /// The route the terminal connects through.
    /// </summary>
    public class QuikConfigIP
    {
        public string IP { get; set; }
        public int Port { get; set; }
        public string AuthName { get; set; }
    }

    /// <summary>
    /// Reads and writes the trade route in the terminal's ini file, section [Trade], keys IP, Port
    /// and AuthName.
    /// </summary>
    public static class QuikIniHelper
    {
        #region Fields

        private const string _iniFileName = "info.ini";
        private const string _section = "[Trade]";

        #endregion

        /// <summary>
        /// The route in the ini file in quikDir; null when the file or its IP is missing.
        /// </summary>
        public static QuikConfigIP ReadTradeIP(string quikDir)
        {
            var path = Utils.PathCombine(quikDir, _iniFileName);
            if (!File.Exists(path))
                return null;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var inSection = false;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    inSection = string.Equals(line, _section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                var eq = line.IndexOf('=');
                if (inSection && eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            string ip, port, authName;
            if (!values.TryGetValue("IP", out ip) || ip.IsNullOrWhiteSpace())
                return null;
            values.TryGetValue("Port", out port);
            values.TryGetValue("AuthName", out authName);
            int portNumber;
            int.TryParse(port, out portNumber);
            return new QuikConfigIP { IP = ip, Port = portNumber, AuthName = authName };
        }

        /// <summary>
        /// Writes the route into the ini file in quikDir, keeping its other lines.
        /// </summary>
        public static void WriteTradeIP(string quikDir, QuikConfigIP ip)
        {
            var path = Utils.PathCombine(quikDir, _iniFileName);
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            var keys = new[] { "IP", "Port", "AuthName" };

            var start = lines.FindIndex(l => string.Equals(l.Trim(), _section, StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add(_section);
                start = lines.Count - 1;
            }
            var end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
            if (end < 0)
                end = lines.Count;

            for (var i = end - 1; i > start; i--)
            {
                var eq = lines[i].IndexOf('=');
                if (eq > 0 && keys.Contains(lines[i].Substring(0, eq).Trim(), StringComparer.OrdinalIgnoreCase))
                    lines.RemoveAt(i);
            }
            lines.InsertRange(start + 1, new[] { "IP=" + ip.IP, "Port=" + ip.Port, "AuthName=" + ip.AuthName });

            File.WriteAllLines(path, lines);
        }
    }
}
