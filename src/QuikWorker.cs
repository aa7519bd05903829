using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using NLog;
using QuikLauncher.QuikLauncherService;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Threading;
using System.Management;
using System.Reflection;
using QuikLauncher.Resources;
using System.Resources;
using System.Globalization;

namespace QuikLauncher
{
    /// <summary>
    /// Keeps the launcher's persisted settings, starts and tracks the external info.exe process,
    /// and talks to a WCF logging and configuration service. Results reach the UI through the
    /// WriteLog event and property-change notifications. The exit of a tracked process ends the
    /// whole application unless Restart was set first.
    /// </summary>
    public class QuikWorker : INotifyPropertyChanged
    {
        #region Singleton

        /// <summary>
        /// The resource manager and culture are assigned before LoadSettings because the fallback
        /// path in SafeDeserializeSettings formats its messages with them. No outside code can hold
        /// this instance yet, so WriteLog has no subscribers and any OnWriteLog message raised
        /// during this first load is dropped.
        /// </summary>
        private QuikWorker()
        {
            _resourceManager = QuikLauncher.Resources.Localization.ResourceManager;
            _currentCulture = QuikLauncher.Resources.Localization.Culture;
            if (_currentCulture == null)
                _currentCulture = CultureInfo.CurrentCulture;

            // This can make a network call through Service.GetIPData, so construction waits on the
            // service endpoint.
            LoadSettings();
        }

        #endregion

        #region ResourceManager

        private ResourceManager _resourceManager;
        private CultureInfo _currentCulture;

        #endregion

        #region Fields

        Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created on first use by the Service getter and then reused for every call.
        /// </summary>
        private QuikLauncherService.QuikLauncherServiceClient _service;
        /// <summary>
        /// A relative path, so it resolves against the process's current working directory rather
        /// than the QUIK folder.
        /// </summary>
        private const string _settingsPath = "Settings.bin";
        /// <summary>
        /// A non-null value makes IsQuikRunning return true and sends StartQuik into its
        /// kill-and-restart branch. Both StartQuik and IsQuikRunning assign it.
        /// </summary>
        private Process _proc;

        #endregion

        #region WCF

        /// <summary>
        /// Builds the client once: a WSHttpBinding with MTOM encoding and reader quotas, aimed at
        /// the address from application settings. Later calls return the same client.
        /// </summary>
        public QuikLauncherService.QuikLauncherServiceClient Service
        {
            get
            {
                if (_service == null)
                {
                    var binding = new System.ServiceModel.WSHttpBinding();
                    binding.MessageEncoding = System.ServiceModel.WSMessageEncoding.Mtom;
                    binding.ReaderQuotas.MaxDepth = 64;
                    binding.ReaderQuotas.MaxStringContentLength = 16384;
                    binding.ReaderQuotas.MaxArrayLength = 16384;
                    binding.ReaderQuotas.MaxBytesPerRead = 4096;
                    binding.ReaderQuotas.MaxNameTableCharCount = 16384;
                    binding.Security.Mode = System.ServiceModel.SecurityMode.None;
                    binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.None;
                    binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.None;
                    binding.Security.Message.ClientCredentialType = System.ServiceModel.MessageCredentialType.UserName;
                    var endPoint = new System.ServiceModel.EndpointAddress(Properties.Settings.Default.QuikLauncherServiceAddress);
                    _service = new QuikLauncherServiceClient(binding, endPoint);
                }
                return _service;
            }
        }

        #endregion

        #region Quik Methods

        /// <summary>
        /// Set to true just before the tracked process is killed, so that the Exited event for the
        /// killed process does not end the launcher. _proc_Exited clears it after one exit.
        /// </summary>
        public bool Restart;

        /// <summary>
        /// The lookup result is cached. If FindQuikDirectory throws, the field stays null, so the
        /// next access searches again and can throw again.
        /// </summary>
        public string QuikDirectory
        {
            get
            {
                if (_quikDirectory == null)
                {
                    _quikDirectory = FindQuikDirectory();
                }
                return _quikDirectory;
            }
        }
        public string _quikDirectory;

        /// <summary>
        /// Returns the first candidate folder that contains info.exe. Under a debugger a fixed
        /// folder is tried first, then the application base directory, then its parent, then the
        /// parent of that. Exceptions from building a candidate, such as a null Parent at a drive
        /// root, are swallowed and the next candidate is tried.
        /// </summary>
        private string FindQuikDirectory()
        {
            if (Debugger.IsAttached)
            {
                if (Directory.Exists(@"C:\quik\QUIK Junior\"))
                    return @"C:\quik\QUIK Junior\";
                // When the fixed debug folder is missing, execution pauses in the debugger and
                // then continues with the normal search.
                Debugger.Break();
            }
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Utils.PathCombine(appDir, "info.exe")))
                return appDir;

            try
            {
                var pathCandidate = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
                if (File.Exists(Utils.PathCombine(pathCandidate, "info.exe")))
                    return pathCandidate;
            }
            catch (Exception)
            {

            }
            try
            {
                var pathCandidate = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
                if (File.Exists(Utils.PathCombine(pathCandidate, "info.exe")))
                    return pathCandidate;
            }
            catch (Exception)
            {

            }
            // Reached only when no candidate matched. Callers that read QuikDirectory receive this
            // UserException.
            throw new UserException("QuikLauncher расположен по неверному пути. Скопируйте папку с QuikLauncher в папку, где расположен Quik.");
        }

        /// <summary>
        /// Deletes .dat and .log files in the top level of the QUIK folder, keeping the four listed
        /// names. Extension and name matches are case-sensitive: "trades.dat" and "x.log" are
        /// deleted, "par.dat" is kept, and "old.DAT" is left alone. An exception on any delete
        /// stops the loop and is only logged, so the remaining files stay.
        /// </summary>
        public void CleanUpQuikFolder()
        {
            try
            {
                var exceptions = new[]
                {
                    "par.dat",
                    "sec.dat",
                    "classes.dat",
                    "metastock.dat"
                };
                // Reading QuikDirectory can throw UserException, which is caught and logged below.
                var di = new DirectoryInfo(QuikDirectory);
                if (di.Exists)
                {
                    foreach (var fi in di.GetFiles("*", SearchOption.TopDirectoryOnly)
                        .Where(s => (s.Extension == ".dat" || s.Extension == ".log"))
                        .Where(f => !exceptions.Contains(f.Name)))
                    {
                        fi.Delete();
                    }
                }
            }
            catch (UserException ex)
            {
                _logger.Error(ex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns true only when a process was started. With no tracked process, it starts one
        /// directly. With a tracked process, it asks the user, kills that process, optionally
        /// cleans the folder, and starts a new one. Declining returns false, and any exception is
        /// reported through WriteLog as CriticalExpand and also returns false. cleanUp is used only
        /// in the restart branch.
        /// </summary>
        public bool StartQuik(bool cleanUp)
        {
            bool result = false;
            try
            {
                if (_proc == null)
                {
                    // Cleared so that when this new process exits, _proc_Exited closes the
                    // launcher.
                    Restart = false;
                    _proc = new Process();
                    _proc.StartInfo.FileName = QuikPath(QuikDirectory);

                    if (!File.Exists(_proc.StartInfo.FileName))
                        throw new UserException(Utils.Frm(_resourceManager.GetString("_unableToStartQuikPath", _currentCulture), _proc.StartInfo.FileName));

                    // EnableRaisingEvents must be true or the Exited event is never raised.
                    _proc.Exited += _proc_Exited;
                    _proc.EnableRaisingEvents = true;
                    _proc.StartInfo.WorkingDirectory = QuikDirectory;
                    _proc.Start();
                    try
                    {
                        // A failed service report is shown to the user as non-critical and does
                        // not change the result, because the process has already started.
                        Service.LogEvent("info", LastCommandName, Utils.FrmQt("quikIP: {0}", Utils.ToStringDebug(GetCurrentIP())), null);
                    }
                    catch (Exception sendLog)
                    {
                        OnWriteLog(Utils.Frm(_resourceManager.GetString("_errNonCritQuik", _currentCulture), Utils.MessageEx(sendLog, true)), LogLayer.User);
                    }
                    OnWriteLog(_resourceManager.GetString("_quikStarted", _currentCulture), LogLayer.User);
                    result = true;
                }
                else if (MessageBox.Show(_resourceManager.GetString("_closeToProceed", _currentCulture), "QUIKLauncher", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Set before Kill so the old process's Exited event is absorbed instead of
                    // calling Environment.Exit.
                    Restart = true;
                    _proc.Kill();
                    // The old Process object keeps its Exited subscription, which is why the
                    // Restart flag above is needed.
                    _proc = new Process();
                    _proc.StartInfo.FileName = QuikPath(QuikDirectory);

                    if (!File.Exists(_proc.StartInfo.FileName))
                        throw new UserException(Utils.Frm(_resourceManager.GetString("_unableToStartQuikPath", _currentCulture), _proc.StartInfo.FileName));

                    if (cleanUp)
                    {
                        // Process.Kill returns without waiting for the process to end, so files
                        // can still be open. The two-second pause comes before deleting them.
                        Thread.Sleep(2000);
                        CleanUpQuikFolder();
                    }

                    _proc.Exited += _proc_Exited;
                    _proc.EnableRaisingEvents = true;
                    _proc.StartInfo.WorkingDirectory = QuikDirectory;
                    _proc.Start();
                    try
                    {
                        Service.LogEvent("info", LastCommandName, Utils.FrmQt("quikIP: {0}", Utils.ToStringDebug(GetCurrentIP())), null);
                    }
                    catch (Exception sendLog)
                    {
                        OnWriteLog(Utils.Frm(_resourceManager.GetString("_errNonCritQuik", _currentCulture), Utils.MessageEx(sendLog, true)), LogLayer.User);
                    }
                    OnWriteLog(_resourceManager.GetString("_quikStarted", _currentCulture), LogLayer.User);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                OnWriteLog(String.Format(_resourceManager.GetString("_unableToStartQuik", _currentCulture), Utils.MessageEx(ex, true)), LogLayer.CriticalExpand, Utils.ToStringEx(ex));
            }
            return result;
        }

        /// <summary>
        /// Raised on a thread-pool thread for any tracked process. Unless Restart is set, the whole
        /// application exits with code 0. One exit uses up the flag.
        /// </summary>
        void _proc_Exited(object sender, EventArgs e)
        {
            if (!Restart)
                Environment.Exit(0);
            Restart = false;
        }

        /// <summary>
        /// With an empty directory this returns just "info.exe", which IsQuikRunning uses to get
        /// the process name "info".
        /// </summary>
        public string QuikPath(string quikDir)
        {
            return Utils.PathCombine(quikDir, "info.exe");
        }

        /// <summary>
        /// Deletes files in "logs" (relative to the working directory) and in all its subfolders if
        /// they were created before midnight fourteen days ago. A file created 15 days ago is
        /// deleted; one created 13 days ago stays. Errors are logged and then shown to the user
        /// through UnhandledException.
        /// </summary>
        public void CleanUpLogFolder()
        {
            try
            {
                var di = new DirectoryInfo("logs");
                if (di.Exists)
                {
                    var date = DateTime.Today.AddDays(-14);
                    foreach (var fi in di.GetFiles("*", SearchOption.AllDirectories).Where(i => i.CreationTime < date))
                    {
                        fi.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                UnhandledException(ex);
            }
        }

        public bool isQuickRunning;

        /// <summary>
        /// Returns true at once if a process is already tracked. Otherwise it looks among processes
        /// named "info" for one whose main module path exactly matches the expected info.exe path.
        /// It adopts the first match and hooks Exited, so that process's exit also closes the
        /// launcher. Any exception aborts the whole search and returns false.
        /// </summary>
        public bool IsQuikRunning()
        {
            bool result = false;
            try
            {
                if (_proc != null)
                    return true;

                var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(QuikPath(String.Empty)));
                // Reading MainModule can throw for processes this user cannot inspect.
                // FindQuikDirectory runs once for each candidate process, not through the cached
                // QuikDirectory.
                _proc = processes.FirstOrDefault(p => p.MainModule.FileName == QuikPath(FindQuikDirectory()));
                if (_proc != null)
                {
                    _proc.EnableRaisingEvents = true;
                    _proc.Exited += _proc_Exited;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
            return result;
        }

        /// <summary>
        /// Reads the trade server address from the QUIK configuration in the located folder.
        /// </summary>
        public QuikConfigIP GetCurrentIP()
        {
            return QuikIniHelper.ReadTradeIP(QuikDirectory);
        }

        #endregion

        /// <summary>
        /// Sent as the message argument of the LogEvent calls in StartQuik.
        /// </summary>
        public string LastCommandName = "ApplicationStart";
        public DateTime LastCommandStartDate = DateTime.Now;


        /// <summary>
        /// The file is written first, then the culture used for resource lookups is switched if
        /// Settings.Culture differs. An invalid culture name throws only after the file has been
        /// saved.
        /// </summary>
        public void SaveSettings()
        {
            Utils.SerializeToFile(Settings, _settingsPath);
            if (_currentCulture.Name != Settings.Culture)
            {
                var newCulture = new CultureInfo(Settings.Culture);
                _currentCulture = newCulture;
            }
        }

        public Settings Settings;

        /// <summary>
        /// Reloads settings and notifies bindings for five properties. MinimizeToTray is not among
        /// them.
        /// </summary>
        public void LoadSettings()
        {
            SafeDeserializeSettings();
            RaisePropertyChanged(() => ShowAdditionalInfoInLog);
            RaisePropertyChanged(() => CheckIPCfgFile);
            RaisePropertyChanged(() => Server1Checked);
            RaisePropertyChanged(() => Server2Checked);
            RaisePropertyChanged(() => CleanUpOnStart);
        }

        public bool MinimizeToTray { get { return Settings.MinimizeToTray; } }
        public bool CleanUpOnStart { get { return Settings.CleanUpOnStart; } }
        public bool Server1Checked
        {
            get { return Settings.Server1Check; }
        }
        public bool Server2Checked
        {
            get { return Settings.Server2Check; }
        }
        public bool ShowAdditionalInfoInLog
        {
            get { return Settings.ShowAdditionalInfoInLog; }
        }
        public bool CheckIPCfgFile
        {
            get { return Settings.CheckIPCfgFile; }
        }

        /// <summary>
        /// Changes only the in-memory Settings; SaveSettings persists them. The new culture does
        /// not affect resource lookups until SaveSettings runs.
        /// </summary>
        public void UpdateSettings(bool showInLog, bool checkIpFile, bool cleanUp, bool serv1, bool serv2, bool minimizeToTray, string culture)
        {
            Settings.ShowAdditionalInfoInLog = showInLog;
            Settings.CheckIPCfgFile = checkIpFile;
            Settings.Server1Check = serv1;
            Settings.Server2Check = serv2;
            Settings.CleanUpOnStart = cleanUp;
            Settings.MinimizeToTray = minimizeToTray;
            Settings.Culture = culture;
            RaisePropertyChanged(() => ShowAdditionalInfoInLog);
            RaisePropertyChanged(() => CheckIPCfgFile);
            RaisePropertyChanged(() => Server1Checked);
            RaisePropertyChanged(() => Server2Checked);
            RaisePropertyChanged(() => CleanUpOnStart);
        }

        /// <summary>
        /// Any failure replaces Settings with defaults, including an unreadable file, a missing
        /// file, or an invalid culture name after a successful read. The log message says whether
        /// the file existed. Afterwards, in every case, IPData is replaced with the list fetched
        /// from the service if that call succeeds.
        /// </summary>
        private void SafeDeserializeSettings()
        {
            try
            {
                Settings = Utils.DeserializeFromFile<Settings>(_settingsPath);
                _currentCulture = new CultureInfo(Settings.Culture);
            }
            catch (Exception)
            {
                if (File.Exists(_settingsPath))
                    OnWriteLog(_resourceManager.GetString("_settingsToDefCorrupt", _currentCulture), LogLayer.User);
                else
                    OnWriteLog(_resourceManager.GetString("_settingsToDefNotFound", _currentCulture), LogLayer.User);

                var pingTimeLimit = 100;

                // Defaults use the loopback address, port 14444, a 100 ms ping limit and the
                // current system culture name.
                Settings = new Settings("127.0.0.1", 14444, new IPDataSet(), pingTimeLimit, 100, false, true, true, true, CultureInfo.CurrentCulture.Name,true,true);

                if (_currentCulture == null)
                {
                    _currentCulture = CultureInfo.CurrentCulture;
                }
            }
            try
            {
                // A failure here keeps whatever IPData came from the file or the defaults. An
                // unreachable endpoint is reported as a debug detail plus a critical user message.
                Settings.IPData = Service.GetIPData();
            }
            catch (System.ServiceModel.EndpointNotFoundException exNotFound)
            {
                OnWriteLog(exNotFound.Message, LogLayer.Debug);
                OnWriteLog(_resourceManager.GetString("_connectionTroubleMsg", _currentCulture), LogLayer.CriticalExpand);
            }
            catch(Exception e)
            {
                OnWriteLog(e.Message, LogLayer.CriticalExpand);
            }
        }


        /// <summary>
        /// Unwraps one level of reflection invocation wrapper and silently ignores one WPF
        /// element-parenting error. UserException is shown to the user and goes no further. Any
        /// other exception is shown, logged, enriched with OS details and the assembly build time,
        /// and sent to the service.
        /// </summary>
        private void UnhandledException(Exception exception)
        {
            if (exception.Message.Contains("Exception has been thrown by the target of an invocation")
                && exception.InnerException != null)
                exception = exception.InnerException;

            if(Utils.MessageEx(exception, true).Contains("Specified element is already the logical child of another element. Disconnect it first."))
                return;

            if (exception is UserException)
            {
                var message = _resourceManager.GetString("_error", _currentCulture) + " " + Utils.MessageEx(exception, true) + Utils.p2 + _resourceManager.GetString("_pleaseFixError", _currentCulture);
                // The message box is queued on the application dispatcher, so this method returns
                // before the user sees it.
                Utils_WPF.BeginInvoke(System.Windows.Application.Current.Dispatcher, () => { MessageBox.Show(message, _resourceManager.GetString("_error", _currentCulture), MessageBoxButton.OK, MessageBoxImage.Information); }, DispatcherPriority.Normal);
                return;
            }
            else
            {
                var message = Utils.Frm(_resourceManager.GetString("_unhandledErrMsg", _currentCulture), Utils.MessageEx(exception, true));
                Utils_WPF.BeginInvoke(System.Windows.Application.Current.Dispatcher, () => { MessageBox.Show(message, _resourceManager.GetString("_error", _currentCulture), MessageBoxButton.OK, MessageBoxImage.Information); }, DispatcherPriority.Normal);
            }
            _logger.Error(Utils.ToStringEx(exception));

            var SB = new StringBuilder();

            // Queries WMI for the operating system. Each property is null-checked because some,
            // such as CSDVersion, may be absent.
            using (var query = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
            using (var results = query.Get())
            foreach (ManagementObject mo in results)
            {
                if (mo["Caption"] != null)
                {
                    _logger.Error("Версия ОС:  " + mo["Caption"].ToString());
                    SB.AppendLine("Версия ОС:  " + mo["Caption"].ToString());
                }

                if (mo["OSArchitecture"] != null)
                {
                    _logger.Error("Архитектура:  " + mo["OSArchitecture"].ToString());
                    SB.AppendLine("Архитектура:  " + mo["OSArchitecture"].ToString());
                }

                if (mo["CSDVersion"] != null)
                {
                    _logger.Error("Сервис пак:  " + mo["CSDVersion"].ToString());
                    SB.AppendLine("Сервис пак:  " + mo["CSDVersion"].ToString());
                }
            }

            SB.AppendLine(Utils.ToString_WithoutNullTime(Utils.GetBuildDateTime(Assembly.GetExecutingAssembly()), null));
            WriteMessageToService("error", Utils.ToStringEx(exception) + "\r\n" + SB.ToString());
        }

        /// <summary>
        /// Never throws: a failure to reach the service is only written to the local log.
        /// </summary>
        public void WriteMessageToService(string Layer, string ErrorMessage, string Parameters = null, string Data = "")
        {
            try
            {
                Service.LogEvent(Layer, ErrorMessage, Parameters, Data);
            }
            catch (Exception ex)
            {
                _logger.Error(Utils.Frm(_resourceManager.GetString("_unableToSendReport", _currentCulture), Utils.ToStringEx(ex)));
            }
        }

        #region Log Event

        /// <summary>
        /// Events are raised with a null sender. Nothing happens when there are no subscribers.
        /// </summary>
        private void OnWriteLog(string message, LogLayer layer = LogLayer.User, string data = null)
        {
            if (WriteLog != null)
                WriteLog(null, new LogEventArgs(message, layer, data));
        }

        public event EventHandler<LogEventArgs> WriteLog;

        #endregion

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChangedStr(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Turns a lambda such as () =&gt; Server1Checked into its property name, so renaming a
        /// property keeps its notifications in step.
        /// </summary>
        protected void RaisePropertyChanged(Expression<Func<object>> expression)
        {
            RaisePropertyChangedStr(Utils.GetPropertyName(expression));
        }

        #endregion
    }
}
