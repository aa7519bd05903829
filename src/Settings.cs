/*
 * Holds the launcher's configuration values as a serializable, cloneable settings object. One
 * constructor fills every property, and Clone builds a new instance from the current values
 * through that same constructor.
 */
using System;

namespace QuikLauncher
{
    [Serializable]
    public class Settings : ICloneable
    {
        /// <summary>
        /// Leaves every property at its type default: strings null, numbers zero, flags false.
        /// </summary>
        public Settings()
        {
        }

        /// <summary>
        /// Parameters come in a different order from the properties. server1 and server2 map to
        /// Server1Check and Server2Check, and the last two flags default to true when omitted.
        /// </summary>
        public Settings(string serverIP, int socketConnectPort, QuikLauncherService.IPDataSet ipData, long pingTimeLimit, int count, bool showAdditionalInfoInLog, bool checkIPCfgFile, bool server1, bool server2, string culture, bool cleanUpOnStart = true, bool minimizeToTray = true)
        {
            ServerIP = serverIP;
            SocketConnectPort = socketConnectPort;
            IPData = ipData;
            PingTimeLimit = pingTimeLimit;
            Count = count;
            ShowAdditionalInfoInLog = showAdditionalInfoInLog;
            CheckIPCfgFile = checkIPCfgFile;
            Server1Check = server1;
            Server2Check = server2;
            CleanUpOnStart = cleanUpOnStart;
            MinimizeToTray = minimizeToTray;
            Culture = culture;
        }

        public string ServerIP { get; set; }
        public int SocketConnectPort { get; set; }
        public QuikLauncherService.IPDataSet IPData { get; set; }
        public long PingTimeLimit { get; set; }
        public int Count { get; set; }
        public string Culture { get; set; }
        public bool Server1Check { get; set; }
        public bool Server2Check { get; set; }
        public bool ShowAdditionalInfoInLog { get; set; }
        public bool CheckIPCfgFile { get; set; }
        public bool CleanUpOnStart { get; set; }
        public bool MinimizeToTray { get; set; }

        public object Clone()
        {
            // Arguments must follow the constructor's parameter order, not the property order, or
            // same-typed flags would be silently swapped. IPData is passed as it is, not rebuilt.
            return new Settings(ServerIP, SocketConnectPort, IPData, PingTimeLimit, Count, ShowAdditionalInfoInLog, CheckIPCfgFile, Server1Check, Server2Check, Culture, CleanUpOnStart, MinimizeToTray);
        }
    }
}
