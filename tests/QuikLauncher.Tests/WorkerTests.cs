/*
 * Drives the shared QuikWorker against a temporary folder that is both the terminal's folder and
 * the current directory. It covers reading back a route written into info.ini's [Trade] section
 * and pruning files in the terminal and log folders. It also covers saving and loading settings,
 * including loads with the service stopped and with a corrupt settings file. Every test belongs to
 * the "Launcher" collection, so the route service fixture is running and tests using the singleton
 * never overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using QuikLauncher;
using QuikLauncher.Singleton;
using Xunit;

namespace QuikLauncher.Tests
{
    /// <summary>
    /// Each test runs in a new temporary folder, the terminal's folder and the current one.
    /// </summary>
    [Collection("Launcher")]
    public class WorkerTests : IDisposable
    {
        /// <summary>
        /// The singleton outlives each test instance, so every constructor points its terminal
        /// folder at the new directory.
        /// </summary>
        private readonly QuikWorker _worker = Singleton<QuikWorker>.Instance;
        private readonly RouteServiceFixture _fixture;
        /// <summary>
        /// A GUID-named folder is created for each test instance when the fields initialise, before
        /// the constructor body runs.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Captured before the constructor changes it, so Dispose can switch back before deleting
        /// the folder.
        /// </summary>
        private readonly string _previousDir = Directory.GetCurrentDirectory();

        public WorkerTests(RouteServiceFixture fixture)
        {
            _fixture = fixture;
            _worker._quikDirectory = _dir;
            // Settings.bin and the logs folder are used by relative path, so this keeps them
            // inside the test folder.
            Directory.SetCurrentDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previousDir);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Service_UsesTheConfiguredAddress()
        {
            // The worker's client must point at the configured address, where the fixture's
            // service listens.
            Assert.Equal("http://127.0.0.1:18731/QuikLauncherService/QuikLauncherService.svc", _worker.Service.Endpoint.Address.Uri.ToString());
        }

        [Fact]
        public void WrittenRoute_IsReadBack_AndOtherLinesStay()
        {
            var ini = Path.Combine(_dir, "info.ini");
            // Sections before and after [Trade] let the test check that only the Trade route
            // changes.
            File.WriteAllLines(ini, new[] { "[Main]", "Lang=ru", "[Trade]", "IP=10.0.0.1", "Timeout=30", "[View]", "Port=1" });

            // The old IP must disappear, while [Trade]'s other key Timeout and the neighbouring
            // sections survive.
            QuikIniHelper.WriteTradeIP(_dir, new QuikConfigIP { IP = "127.0.0.2", Port = 15100, AuthName = "srv2" });

            var ip = _worker.GetCurrentIP();
            Assert.Equal("127.0.0.2", ip.IP);
            Assert.Equal(15100, ip.Port);
            Assert.Equal("srv2", ip.AuthName);
            var text = File.ReadAllText(ini);
            Assert.Contains("Lang=ru", text);
            Assert.Contains("Timeout=30", text);
            // Built with the platform's newline, so the check that [View] is still directly
            // followed by its key holds under either line ending.
            Assert.Contains("[View]\r\nPort=1".Replace("\r\n", Environment.NewLine), text);
            Assert.DoesNotContain("10.0.0.1", text);
        }

        [Fact]
        public void GetCurrentIP_IsNullWithoutConfig()
        {
            // The fresh folder has no info.ini, so the current route is null rather than an
            // exception.
            Assert.Null(_worker.GetCurrentIP());
        }

        [Fact]
        public void CleanUpQuikFolder_RemovesTempFilesButTheKeptOnes()
        {
            // Of these files, the assertion expects only alerts.dat and trade.log to be removed;
            // the other four .dat files, the executable and its ini stay.
            var names = new[] { "par.dat", "sec.dat", "classes.dat", "metastock.dat", "alerts.dat", "trade.log", "info.exe", "info.ini" };
            foreach (var name in names)
                File.WriteAllText(Path.Combine(_dir, name), "x");

            _worker.CleanUpQuikFolder();

            // Directory.GetFiles has no fixed order, so the names are sorted before comparing.
            Assert.Equal(new[] { "classes.dat", "info.exe", "info.ini", "metastock.dat", "par.dat", "sec.dat" },
                Array.ConvertAll(Directory.GetFiles(_dir), Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void CleanUpLogFolder_RemovesOnlyLogsOlderThan14Days()
        {
            // Relative to the current directory, which the constructor set to the test folder.
            var logs = Directory.CreateDirectory("logs").FullName;
            var old = Path.Combine(logs, "old.log");
            var recent = Path.Combine(logs, "recent.log");
            File.WriteAllText(old, "x");
            File.WriteAllText(recent, "x");
            // Mono on Linux takes the creation time from the last write time.
            foreach (var file in new[] { Tuple.Create(old, -15), Tuple.Create(recent, -13) })
            {
                // Fifteen and thirteen days back straddle the 14-day cutoff one day either side,
                // so the result doesn't hinge on how the boundary day is compared.
                File.SetCreationTime(file.Item1, DateTime.Today.AddDays(file.Item2));
                File.SetLastWriteTime(file.Item1, DateTime.Today.AddDays(file.Item2));
            }

            _worker.CleanUpLogFolder();

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        [Fact]
        public void SavedSettings_AreWhatTheNextLoadBrings()
        {
            // The arguments map in order to ShowAdditionalInfoInLog, CheckIPCfgFile,
            // CleanUpOnStart, Server1Check, Server2Check, MinimizeToTray and Culture, as the
            // assertion below lines them up.
            _worker.UpdateSettings(true, false, false, true, false, false, "ru-RU");
            _worker.SaveSettings();
            // The opposite values in memory show that LoadSettings reads the saved file rather
            // than keeping the current settings.
            _worker.UpdateSettings(false, true, true, false, true, true, "en-US");

            _worker.LoadSettings();

            var settings = _worker.Settings;
            Assert.Equal(new object[] { true, false, false, true, false, false, "ru-RU" },
                new object[] { settings.ShowAdditionalInfoInLog, settings.CheckIPCfgFile, settings.CleanUpOnStart, settings.Server1Check, settings.Server2Check, settings.MinimizeToTray, settings.Culture });
            // Five routes, matching the data file.
            Assert.Equal(5, settings.IPData.IPList.Count);
        }

        [Fact]
        public void SavedSettings_StayWhenTheServiceIsDown_AndTheirCultureSpeaks()
        {
            _worker.UpdateSettings(true, false, false, true, false, false, "en-US");
            _worker.SaveSettings();
            // The clone gets a different culture from the worker's in-memory settings and
            // overwrites the file SaveSettings wrote, so the log language shows which settings
            // were loaded.
            var saved = (Settings)_worker.Settings.Clone();
            saved.Culture = "ru-RU";
            Utils.SerializeToFile(saved, "Settings.bin");
            var logged = new List<string>();
            EventHandler<LogEventArgs> onLog = (s, e) => logged.Add(e.Message);
            _worker.WriteLog += onLog;
            // Stopping the shared service sends LoadSettings down its failure path; the finally
            // block restarts it so later tests in the collection find it running.
            _fixture.StopService();

            try
            {
                _worker.LoadSettings();
            }
            finally
            {
                _fixture.StartService();
                _worker.WriteLog -= onLog;
            }

            var settings = _worker.Settings;
            // The file's values, ru-RU included, win over those still in memory.
            Assert.Equal(new object[] { true, false, "ru-RU" }, new object[] { settings.ShowAdditionalInfoInLog, settings.Server2Check, settings.Culture });
            // The route list comes through the outage with all five routes.
            Assert.Equal(5, settings.IPData.IPList.Count);
            var resources = new ResourceManager("QuikLauncher.Resources.Localization", typeof(QuikWorker).Assembly);
            // The connection-trouble message must appear in Russian, so the loaded culture is
            // already applied when the worker reports the failure.
            Assert.Contains(resources.GetString("_connectionTroubleMsg", new CultureInfo("ru-RU")), logged);
            // After the restart, the same worker client gets answers again.
            Assert.Equal(5, _worker.Service.GetIPData().IPList.Count);
        }

        [Fact]
        public void UnreadableSettingsFile_GivesTheDefaults()
        {
            // Plain text that can't be read back as settings.
            File.WriteAllText("Settings.bin", "not a settings file");
            string logged = null;
            // Only the first logged message is kept; it must be the corrupt-settings notice.
            EventHandler<LogEventArgs> onLog = (s, e) => logged = logged ?? e.Message;
            _worker.WriteLog += onLog;

            _worker.LoadSettings();

            _worker.WriteLog -= onLog;
            var settings = _worker.Settings;
            // In the defaults, additional info is off, the other five switches are on, and
            // PingTimeLimit and Count are 100. Boxed values compare by type as well, hence 100L
            // for the long.
            Assert.Equal(new object[] { false, true, true, true, true, true, 100L, 100 },
                new object[] { settings.ShowAdditionalInfoInLog, settings.CheckIPCfgFile, settings.CleanUpOnStart, settings.Server1Check, settings.Server2Check, settings.MinimizeToTray, settings.PingTimeLimit, settings.Count });
            // With the defaults in place, the routes are still fetched from the running service.
            Assert.Equal(5, settings.IPData.IPList.Count);
            // The worker speaks the culture last saved.
            var resources = new ResourceManager("QuikLauncher.Resources.Localization", typeof(QuikWorker).Assembly);
            // Either translation passes, because the test doesn't fix which culture was saved
            // before it ran.
            Assert.Contains(logged, new[] { "en-US", "ru-RU" }.Select(c => resources.GetString("_settingsToDefCorrupt", new CultureInfo(c))));
        }
    }
}
