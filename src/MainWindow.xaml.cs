/*
 * Runs the launcher's main window, which picks a network route for the managed program, writes
 * that route into the program's config and starts it. At start-up it applies the culture, labels
 * two server slots from the route list, and then does one of two things: if the program is not
 * running it pings routes and starts the program on the best one, and if it is running it marks
 * the current route. A System.Timers timer re-reads the route list and pings the configured route
 * on each tick, reporting routes that are unreachable or unstable. A second timer only refreshes
 * the list. Every thread shares the _worker singleton for settings, route data, the service and
 * program control. _tokenSource cancels connection work, Initial decides what the server buttons
 * do, and _closing decides whether Close hides the window or ends the process.
 */
using Hardcodet.Wpf.TaskbarNotification;
using NLog;
using QuikLauncher.Models;
using QuikLauncher.Properties;
using QuikLauncher.QuikLauncherService;
using QuikLauncher.Singleton;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Timer = System.Timers.Timer;
using System.Globalization;
using QuikLauncher.Resources;
using QuikLauncher.Localization;
using System.IO;

namespace QuikLauncher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region private fields

        /// <summary>
        /// Cached by QuikDirectory: null means no search has run yet, and an empty string means the
        /// search failed and will not be repeated.
        /// </summary>
        private string _quikDirectory;
        private Process _process;
        /// <summary>
        /// When false, MainWindow_Closing cancels the close and only hides or minimises the window.
        /// The exit button, the tray exit item and the caption close button set it to true before
        /// calling Close, which takes the shutdown path.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Counts consecutive failed pings of the configured route and stops at 5. The count goes 0
        /// to 5 over the first five failures, so a report is written only from the sixth failure
        /// on, and then on every further failure. Any successful ping resets it to 0.
        /// </summary>
        private byte _failPingCount;
        private Timer _pingTimer;
        /// <summary>
        /// Counts the ping handler runs that were not skipped by the busy flag. Run 1 is the direct
        /// call from PeriodicalPingInitialize, and it returns without pinging.
        /// </summary>
        private long _pingTimerCount;
        private bool _pingTimer_Elapsed_Executing;
        private Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The shared worker holding Settings, Service and program control. Its PropertyChanged and
        /// WriteLog events are forwarded through this window.
        /// </summary>
        private QuikWorker _worker = Singleton<QuikWorker>.Instance;
        /// <summary>
        /// Calls OnCheckSettings every 4 minutes, the first time 4 minutes after creation. It is
        /// created only when settings are loaded.
        /// </summary>
        private System.Threading.Timer _settingCheckTimer;
        /// <summary>
        /// The route most recently started, or found in the config when the program was already
        /// running. ConnectToBestServer compares the new winner with it, and on a match it skips
        /// rewriting the config and restarting.
        /// </summary>
        private IP _currentBest;
        /// <summary>
        /// The settings dialog last opened, or null until the settings button is clicked.
        /// HandleActivities passes slot accessibility to it.
        /// </summary>
        private SettingsWindow _settingsWin;

        /// <summary>
        /// Lazy named groups split text of the form "prefix [address:port:name]" into its four
        /// parts.
        /// </summary>
        private const string _ipcfgPattern =
            @"(?<prefix>.*?) \[(?<address>.*?):(?<port>.*?):(?<name>.*?)\]";

        /// <summary>
        /// Cancels connection work. A canceled source cannot be reset, so a new one is created
        /// after a cancellation is caught in ConnectToBestServer and again whenever the settings
        /// dialog closes.
        /// </summary>
        CancellationTokenSource _tokenSource;
        /// <summary>
        /// Default display labels for the two slots, used when the route list has no matching
        /// prefix.
        /// </summary>
        const string srv1NameTxt = "Сервер 1";
        const string srv2NameTxt = "Сервер 2";

        private ResourceManager _resourceManager;
        private CultureInfo _currentCulture;
        /// <summary>
        /// Static server prefix recorded by a server button while Initial is true.
        /// GetBestIPFromList uses it for one selection and then clears it.
        /// </summary>
        private static string _serverSelected;
        /// <summary>
        /// True while ConnectToBestServer is working. It is set through the Processing property,
        /// which also raises PropertyChanged.
        /// </summary>
        public static DependencyProperty processing =
                        DependencyProperty.Register("processing", typeof(bool), typeof(MainWindow),
                            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// The default ServerState is one object held in the metadata. The code changes its Name,
        /// DisplayName and State in place instead of assigning a new instance, so the objects
        /// placed in the Tags in the constructor stay the live ones.
        /// </summary>
        public static DependencyProperty m1Status =
            DependencyProperty.Register("m1Status", typeof(ServerState), typeof(MainWindow),
                new FrameworkPropertyMetadata(new ServerState("SRV1", "Сервер 1"), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static DependencyProperty b7Status =
            DependencyProperty.Register("b7Status", typeof(ServerState), typeof(MainWindow),
                new FrameworkPropertyMetadata(new ServerState("SRV2", "Сервер 2"), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Registered under the name "Initial". It stays true until start-up connection work picks
        /// a route, is canceled, or finds the program already running. While it is true the server
        /// buttons only record a preference.
        /// </summary>
        public static DependencyProperty initial =
            DependencyProperty.Register("Initial", typeof(bool), typeof(MainWindow),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        #endregion

        #region Constructors

        /// <summary>
        /// Initialized is hooked before InitializeComponent, which raises it for a XAML-loaded
        /// window, so the start-up logic in MainWindow_Initialized runs from inside that call. The
        /// Tags can only be set after InitializeComponent has created the named controls.
        /// </summary>
        public MainWindow()
        {
            _resourceManager = QuikLauncher.Resources.Localization.ResourceManager;
            _currentCulture = QuikLauncher.Resources.Localization.Culture;
            Initialized += MainWindow_Initialized;
            _worker.PropertyChanged += _worker_PropertyChanged;
            // Log requests from the worker go through WriteLog, so they get the same layer
            // promotion, balloon tips and service forwarding.
            _worker.WriteLog += (s, e) => WriteLog(e.Message, e.Layer, e.Data);

            _tokenSource = new CancellationTokenSource();

            InitializeComponent();
            Closing += MainWindow_Closing;
            // The buttons and labels receive the same ServerState instances that HandleActivities
            // and SwitchCurrentServer later change.
            m1Btn.Tag = M1Status;
            b7Btn.Tag = B7Status;
            m1Lbl.Tag = M1Status;
            b7Lbl.Tag = B7Status;
        }

        #endregion

        /// <summary>
        /// Re-raises each worker property name as a change on this window. This is the only change
        /// notification for the read-through settings properties such as CleanUpOnStart.
        /// </summary>
        void _worker_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChangedStr(e.PropertyName);
        }

        /// <summary>
        /// Does nothing beyond the start-up log line when _worker.Settings is null. In that case no
        /// timers are created and no connection is attempted.
        /// </summary>
        void MainWindow_Initialized(object sender, EventArgs e)
        {
            WriteLog(_resourceManager.GetString("_qlStartSuccess", _currentCulture), LogLayer.User);

            if (_worker.Settings != null)
            {
                _settingCheckTimer = new System.Threading.Timer(OnCheckSettings, null, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(4));

                // Labels the slots before any pinging, so the buttons show prefixes while the
                // connection work is still running.
                HandleActivities();
                // Starts the ping timer. Its immediate first call only advances the counter.
                PeriodicalPingInitialize();

                CultureInfo ci = null;

                // A missing culture is filled in from the current system culture, so the settings
                // always hold a value after start-up.
                if (string.IsNullOrEmpty(_worker.Settings.Culture))
                {
                    //write current culture into settings if not exist
                    _worker.Settings.Culture = CultureInfo.CurrentCulture.Name;
                }

                // Only ru-RU is honoured, and every other value falls back to en-US. For example,
                // a saved "de-DE" gives an en-US interface while Settings.Culture keeps "de-DE".
                if (_worker.Settings.Culture == "ru-RU")
                {
                    ci = new CultureInfo(_worker.Settings.Culture);
                }
                else
                {
                    ci = new CultureInfo("en-US");
                }

                CultureManager.UICulture = ci;
                System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                // _currentCulture comes from the resource class in the constructor, and it is
                // replaced here only when that value was null.
                if (_currentCulture == null)
                {
                    _currentCulture = ci;
                }

                // An empty preference lets ConnectToBestServer consider every active prefix.
                string preferredServer = string.Empty;
                if (_worker.Settings.IPData.IPList != null)
                {
                    // Takes the first active prefix that is "M1" or equal to the slot's current
                    // Name. The non-short-circuit | gives the same result as || here.
                    string m1Pref = _worker.Settings.IPData.ActiveIPList.Select(s => s.ServerPrefix).Where(p => p == "M1" | p == M1Status.Name).FirstOrDefault();

                    if (string.IsNullOrEmpty(m1Pref))
                    {
                        M1Status.DisplayName = srv1NameTxt;
                    }
                    else
                    {
                        // A matched "M1" is shown as it is, and any other matched prefix is shown
                        // under the default label.
                        M1Status.DisplayName = m1Pref == "M1" ? m1Pref : srv1NameTxt;
                        M1Status.Name = m1Pref;
                    }

                    string b7Pref = _worker.Settings.IPData.ActiveIPList.Select(s => s.ServerPrefix).Where(p => p == "B7" | p == B7Status.Name).FirstOrDefault();

                    if (string.IsNullOrEmpty(b7Pref))
                    {
                        B7Status.DisplayName = srv2NameTxt;
                    }
                    else
                    {
                        B7Status.DisplayName = b7Pref == "B7" ? b7Pref : srv2NameTxt;
                        B7Status.Name = b7Pref;
                    }

                    // If server 1 is unchecked, the B7 slot's prefix is preferred. If server 2 is
                    // unchecked, the next block overwrites that with the M1 prefix, so with both
                    // unchecked M1 wins. With both checked the preference stays empty.
                    if (!_worker.Settings.Server1Check)
                    {
                        preferredServer = _worker.Settings.IPData.ActiveIPList.Select(s => s.ServerPrefix).Where(p => p == "B7" | p == B7Status.Name).FirstOrDefault();
                    }

                    if (!_worker.Settings.Server2Check)
                    {
                        preferredServer = _worker.Settings.IPData.ActiveIPList.Select(s => s.ServerPrefix).Where(p => p == "M1" | p == M1Status.Name).FirstOrDefault();
                    }
                }

                // Program not running: optionally clean its folder, then connect, and hide or
                // minimise the window only if the connection task returns true.
                if (!_worker.IsQuikRunning())
                {
                    if (_worker.Settings.CleanUpOnStart)
                        _worker.CleanUpQuikFolder();

                    // The continuation gets the same token, so it does not run when the token is
                    // already canceled before it is scheduled.
                    ConnectToBestServer(_tokenSource.Token, preferredServer).ContinueWith(t =>
                    {
                        if (t.Result)
                        {
                            Utils_WPF.Invoke(Dispatcher,
                                () =>
                                {
                                    if (_worker.MinimizeToTray)
                                    {
                                        Visibility = System.Windows.Visibility.Hidden;
                                    }
                                    else
                                    {
                                        WindowState = WindowState.Minimized;
                                    }
                                }
                                , DispatcherPriority.Normal);
                        }
                    }, _tokenSource.Token);
                }
                else
                {
                    // Program already running: no pinging happens. The route in the config is only
                    // matched to a list entry to light up its slot, and Initial is cleared so the
                    // buttons reconnect from now on.
                    Utils_WPF.Invoke(Dispatcher, () =>
                    {
                        var currentIni = _worker.GetCurrentIP();
                        if (currentIni != null && _worker.Settings.IPData.IPList != null)
                        {
                            // Matches by IP name only and ignores the port. No match gives null,
                            // which SwitchCurrentServer ignores.
                            IP curIP = _worker.Settings.IPData.IPList.FirstOrDefault(a => a.IPName == currentIni.IP);
                            SwitchCurrentServer(curIP);
                            _currentBest = curIP;
                        }

                        if (Initial) Initial = false;
                    }, DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Read-through views of the worker's settings. They read _worker.Settings on every access.
        /// </summary>
        public bool CleanUpOnStart
        { 
            get { return _worker.Settings.CleanUpOnStart; }
        }

        public bool Server1Checked
        {
            get { return _worker.Settings.Server1Check; }
        }

        public bool Server2Checked
        {
            get { return _worker.Settings.Server2Check; }
        }

        public bool ShowAdditionalInfoInLog
        {
            get { return _worker.Settings.ShowAdditionalInfoInLog; }
        }

        public bool CheckIPCfgFile
        {
            get { return _worker.Settings.CheckIPCfgFile; }
        }

        #region properties

        public ServerState M1Status
        {
            get { return (ServerState)GetValue(m1Status); }
            set { SetValue(m1Status, value); }
        }

        public ServerState B7Status
        {
            get { return (ServerState)GetValue(b7Status); }
            set { SetValue(b7Status, value); }
        }

        /// <summary>
        /// SetValue must run on the window's dispatcher thread, which is why background code sets
        /// this through Utils_WPF.Invoke.
        /// </summary>
        public bool Processing
        {
            get { return (bool)GetValue(processing); }
            set 
            { 
                SetValue(processing, value);
                RaisePropertyChanged(() => Processing);
            }
        }

        public bool Initial
        {
            get { return (bool)GetValue(initial); }
            set { SetValue(initial, value); }
        }

        /// <summary>
        /// Searches once. A thrown search error is cached as an empty string, so later path
        /// combinations in ReadIPList and ConnectToBestServer use that empty directory.
        /// </summary>
        public string QuikDirectory
        {
            get
            {
                try
                {
                    if (_quikDirectory == null)
                        _quikDirectory = FindQuikDirectory();
                }
                catch (Exception)
                {
                    _quikDirectory = string.Empty;
                }

                return _quikDirectory;
            }
        }

        #endregion

        #region private methods

        #region main window

        /// <summary>
        /// Without _closing, the close is canceled and the window is hidden when MinimizeToTray is
        /// set, otherwise minimised. With _closing, it saves settings, stops the ping timer, closes
        /// the service, removes the tray icon and ends the process. A failure in those steps is
        /// only logged, and the exit still happens.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_closing)
            {
                e.Cancel = true;
                if (_worker.MinimizeToTray)
                {
                    Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    WindowState = WindowState.Minimized;
                }
                return;
            }

            try
            {
                _worker.SaveSettings();
                PeriodicalPingClose();

                if (_worker.Service != null)
                {
                    _worker.Service.Close();
                }

                Notify.Dispose();
            }
            catch (Exception exc)
            {
                _logger.Error(_resourceManager.GetString("_qlExitError", _currentCulture), exc.ToStringEx());
            }

            // Ends the whole process with code 0, whatever other windows or threads are still
            // running.
            Environment.Exit(0);
        }

        #endregion

        #region periodical ping

        /// <summary>
        /// Runs on a thread-pool thread. ReadIPList passes its UI updates to the dispatcher through
        /// HandleActivities.
        /// </summary>
        void OnCheckSettings(object state)
        {
            ReadIPList();
        }

        /// <summary>
        /// With a debugger attached the interval is 10 seconds instead of 4 minutes.
        /// </summary>
        void PeriodicalPingInitialize()
        {
            TimeSpan span;

            if (Debugger.IsAttached)
                span = TimeSpan.FromSeconds(10);
            else
                span = TimeSpan.FromMinutes(4);

            _pingTimer = new Timer(span.TotalMilliseconds);
            _pingTimer.Elapsed += PeriodicalPingTimer_Elapsed;
            _pingTimer.Start();
            // This direct call raises _pingTimerCount to 1 and returns, so the first real ping
            // happens on the first timer tick.
            PeriodicalPingTimer_Elapsed(_pingTimer, null);
        }

        /// <summary>
        /// Runs on a thread-pool thread on each tick, and once directly from
        /// PeriodicalPingInitialize. The flag makes a tick that arrives while the previous one is
        /// still pinging return at once. The finally block clears the flag on every exit path,
        /// including the early returns.
        /// </summary>
        private void PeriodicalPingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_pingTimer_Elapsed_Executing)
                return;
            _pingTimer_Elapsed_Executing = true;
            _pingTimerCount++;

            try
            {
                // Skips the first run, the one called directly at start-up.
                if (_pingTimerCount == 1) return;
                QuikConfigIP quikIP = _worker.GetCurrentIP();
                // Nothing is configured to check, so it logs once and pings nothing on this tick.
                if (quikIP == null || quikIP.IP.IsNullOrWhiteSpace())
                {
                    WriteLog(_resourceManager.GetString("_noRoutSelectedInConfig", _currentCulture), LogLayer.CriticalExpand);
                    return;
                }

                List<string> pingMessages = new List<string>();
                // Refreshes the route list, rewrites IP.cfg when enabled and relabels the slots on
                // every tick, before the configured IP is checked.
                ReadIPList();

                // True when no active route has the configured IP. This includes an empty active
                // list, because All returns true for an empty sequence.
                bool wrongIP = _worker.Settings.IPData.ActiveIPList.All(ip => ip.IPName != quikIP.IP);

                if (wrongIP) //we can't find current in IP list - no maching
                {
                    // The configured IP may still be in the full list as an inactive route, which
                    // gives a server name for the message. Otherwise the name is blank.
                    IP boundIP = _worker.Settings.IPData.IPList.FirstOrDefault(c => c.IPName == quikIP.IP);
                    List<IP> cons = _worker.Settings.IPData.GetServerConnectionsSameServer(quikIP.IP);
                    // If the same server has other routes, the alternative is chosen among them
                    // and the message names that case. Otherwise every active route is pinged and
                    // a different message is used. Silent mode skips the progress bar, the
                    // per-route logs and the initial cancellation check, but ReturnBestIP still
                    // logs its choice.
                    if (cons.Count > 0)
                    {
                        var bestInfo = GetBestIP(cons, false, _tokenSource.Token, true);
                        pingMessages.Add(
                            Utils.Frm(_resourceManager.GetString("_routIsNotAvailable", _currentCulture),
                                boundIP == null ? string.Empty : boundIP.ServerName,
                                bestInfo == null ? string.Empty : bestInfo.IP.ServerName
                            ));
                    }
                    else
                    {
                        var bestInfo = GetBestIP(_worker.Settings.IPData.ActiveIPList, false, _tokenSource.Token, true);
                        pingMessages.Add(
                            Utils.Frm(_resourceManager.GetString("_routIsNotAvailableServ", _currentCulture),
                                boundIP == null ? string.Empty : boundIP.ServerName,
                                bestInfo == null ? string.Empty : bestInfo.IP.ServerName
                            ));
                    }
                }

                if (!wrongIP)
                {
                    // A negative result counts as a failed ping, matching GetBestIP, which treats
                    // -1 and -2 as failures.
                    if (IPPing.PingIP(quikIP.IP, _tokenSource.Token) < 0)
                    {
                        if (_failPingCount < 5)
                            _failPingCount++;
                        else
                        {
                            // Past the failure threshold, the alternatives are picked the same way
                            // as for an unlisted route, first on the same server and then across
                            // all active routes.
                            List<IP> cons = _worker.Settings.IPData.GetServerConnectionsSameServer(quikIP.IP);
                            IP boundIP = _worker.Settings.IPData.IPList.FirstOrDefault(c => c.IPName == quikIP.IP);
                            if (cons.Count > 0)
                            {
                                var bestInfo = GetBestIP(cons, false, _tokenSource.Token, true);
                                pingMessages.Add(
                                    Utils.Frm(_resourceManager.GetString("_routIsUnstable", _currentCulture),
                                        boundIP == null ? string.Empty : boundIP.ServerName,
                                        bestInfo == null ? string.Empty : bestInfo.IP.ServerName
                                    ));
                            }
                            else
                            {
                                var bestInfo = GetBestIP(_worker.Settings.IPData.ActiveIPList, false, _tokenSource.Token, true);
                                pingMessages.Add(
                                    Utils.Frm(_resourceManager.GetString("_routIsUnstableServ", _currentCulture),
                                        boundIP == null ? string.Empty : boundIP.ServerName,
                                        bestInfo == null ? string.Empty : bestInfo.IP.ServerName
                                    ));
                            }
                        }
                    }
                    else
                        _failPingCount = 0;
                    _logger.Info("quikIP: {0}, active {1}", quikIP.IP, _worker.Settings.IPData.ActiveIPList.Count);
                }

                // Messages are joined with Utils.p2 and sent as one CriticalExpand entry. That
                // layer also reaches the tray balloon and the service.
                if (pingMessages.Count(w => !w.IsNullOrEmpty()) > 0)
                    WriteLog(pingMessages.JoinEx(Utils.p2), LogLayer.CriticalExpand);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exc)
            {
                WriteLog(exc.MessageEx(true), LogLayer.Error, exc.ToStringEx());
            }
            finally
            {
                _pingTimer_Elapsed_Executing = false;
            }
        }

        /// <summary>
        /// Called only from the shutdown path, after the timer was created in
        /// MainWindow_Initialized.
        /// </summary>
        void PeriodicalPingClose()
        {
            _pingTimer.Stop();
            _pingTimer.Close();
            _pingTimer.Dispose();
        }

        #endregion

        #region about text expander

        /// <summary>
        /// The expander hides itself completely when collapsed, and questionBtn_Click shows and
        /// expands it again.
        /// </summary>
        public void ExtendedExpander_Collapsed(object sender, EventArgs e)
        {
            ExtendedExpander.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void questionBtn_Click(object sender, RoutedEventArgs e)
        {
            ExtendedExpander.Visibility = System.Windows.Visibility.Visible;
            ExtendedExpander.IsExpanded = true;
        }

        #endregion

        /// <summary>
        /// The task completes true after a route is chosen or the current one is found best, and
        /// false when no route list is loaded or no route answers. It is canceled as soon as the
        /// token fires, even while this work is still pinging. Callers minimise the window only on
        /// true.
        /// </summary>
        private Task<bool> ConnectToBestServer(CancellationToken token, 
                                               string preferredServer = null, 
                                               bool cleanUp = false)
        {
            // The registration marks the task canceled the moment the token fires, while the
            // background work keeps going. Each exit path below disposes the registration.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            CancellationTokenRegistration ctr = token.Register(() => { tcs.TrySetCanceled(); });

            // All of the work runs on a thread-pool thread. Anything that touches dependency
            // properties or controls goes through the dispatcher.
            Task.Factory.StartNew(() =>
            {
                Utils_WPF.Invoke(Dispatcher, () =>
                {
                    Processing = true;
                }, DispatcherPriority.Normal);

                // Refreshes routes, IP.cfg and slot labels before choosing, so the choice uses the
                // latest list.
                ReadIPList();
                QuikConfigIP quikIP = _worker.GetCurrentIP();
                IPPerformanceInfo bestIP = null;
                bool connectToCurrentServer = false;

                if (_worker.Settings.IPData.IPList != null)
                {
                    IP currentIP = _worker.Settings.IPData.ActiveIPList.FirstOrDefault(s => quikIP != null && s.IPName == quikIP.IP && s.Port == quikIP.Port);
                    if (currentIP == null)
                    {
                        currentIP = _worker.Settings.IPData.IPList.FirstOrDefault();
                    }
                    // The servers in play are either the single preferred prefix or every distinct
                    // active prefix.
                    List<string> loginServer = new List<string>();
                    if (string.IsNullOrEmpty(preferredServer))
                    {
                        IEnumerable<string> pingIPServers = _worker.Settings.IPData.ActiveIPList.Select(i => i.ServerPrefix).Distinct();
                        loginServer.AddRange(pingIPServers);
                    }
                    else
                    {
                        loginServer.Add(preferredServer);
                    }

                    // Active prefixes that are in the login set, kept in active-list order with
                    // repeats. For example, active prefixes [A, A, B] with preference "B" give
                    // [B].
                    IEnumerable<string> sameServer = _worker.Settings.IPData.ActiveIPList.Select(i => i.ServerPrefix).Intersect(loginServer);

                    try
                    {
                        // When the config has no IP, this block is skipped. The task then goes
                        // straight to starting the program with _currentBest set to null and no
                        // slot switched, and still returns true.
                        if (quikIP != null && !quikIP.IP.IsNullOrWhiteSpace())
                        {
                            List<IP> bestConnections = null;

                            // Looks for the configured IP among active routes of the first
                            // non-empty prefix in sameServer. If it is found, every route of that
                            // server is a candidate. If not, only the first active route of that
                            // prefix is a candidate.
                            IP bestServer = _worker.Settings.IPData.ActiveIPList.Where(a => a.ServerPrefix == sameServer.FirstOrDefault(adr => adr.Length > 0)).
                                FirstOrDefault(ip => ip.IPName == quikIP.IP);

                            if (bestServer != null)
                            {
                                bestConnections = _worker.Settings.IPData.GetServerConnectionsSameServer(bestServer.IPName);
                            }
                            else
                            {
                                bestServer = _worker.Settings.IPData.ActiveIPList.Where(a => a.ServerPrefix == sameServer.FirstOrDefault(adr => adr.Length > 0)).FirstOrDefault();
                                bestConnections = new List<IP>();

                                if (bestServer != null)
                                {
                                    bestConnections.Add(bestServer);
                                }
                            }

                            // Uses the first element of sameServer without the empty-string
                            // filter. An empty sameServer gives null, which matches nothing, so
                            // the trouble message is logged.
                            if (_worker.Settings.IPData.ActiveIPList.Where(a => a.ServerPrefix == sameServer.FirstOrDefault()).Count() == 0)
                            {
                                WriteLog(string.Format(_resourceManager.GetString("_connectionTrouble", _currentCulture), string.Join(",", loginServer), sameServer.FirstOrDefault()), LogLayer.Critical);
                            }

                            if (bestConnections.Count > 0)
                            {
                                // Non-silent: the progress bar is driven and a canceled token
                                // throws OperationCanceledException, which is caught below.
                                bestIP = GetBestIP(bestConnections, false, token);
                            }

                            // If no candidate on the chosen server answers, the search widens to
                            // every active route.
                            if (bestIP == null)
                            {
                                WriteLog(_resourceManager.GetString("_noConnectionToServr", _currentCulture), LogLayer.Critical);
                                bestIP = GetBestIP(_worker.Settings.IPData.ActiveIPList, false, token);
                            }
                            else
                            {
                                WriteLog(_resourceManager.GetString("_connOnCurSrvr", _currentCulture), LogLayer.User);
                            }

                            if (bestIP == null)
                            {
                                WriteLog(_resourceManager.GetString("_noBetterConn", _currentCulture), LogLayer.CriticalExpand);
                                Utils_WPF.Invoke(Dispatcher, () =>
                                {
                                    Processing = false;
                                }, DispatcherPriority.Normal);
                                tcs.SetResult(false);
                                ctr.Dispose();
                                return;
                            }

                            // The winner is the route already in use, so the config is left alone
                            // and the program is not restarted. The message box blocks this
                            // background work until it is dismissed.
                            if (_currentBest != null && _currentBest.Equals(bestIP.IP))
                            {
                                connectToCurrentServer = true;
                                MessageBox.Show(_resourceManager.GetString("_optimalConnOnServr", _currentCulture), string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                // The chosen route is written into the program's config before
                                // StartQuik runs, so the program starts on it.
                                QuikIniHelper.WriteTradeIP(QuikDirectory, new QuikConfigIP
                                {
                                    IP = bestIP.IP.IPName,
                                    Port = bestIP.IP.Port,
                                    AuthName = bestIP.IP.AuthName,
                                });
                                WriteLog(Utils.Frm(_resourceManager.GetString("_connectUsed", _currentCulture), bestIP), LogLayer.User);
                            }
                        }

                        // On the UI thread: clear Processing, and unless the current route won,
                        // record the winner and start the program. The slots are switched only
                        // when StartQuik reports success.
                        Utils_WPF.Invoke(Dispatcher, () =>
                                {
                                    Processing = false;
                                    if (!connectToCurrentServer)
                                    {
                                        _currentBest = bestIP?.IP;
                                        if (_worker.StartQuik(cleanUp))
                                        {
                                            SwitchCurrentServer(bestIP?.IP);
                                        }
                                    }
                                }
                                , DispatcherPriority.Normal);

                        tcs.SetResult(true);
                        ctr.Dispose();

                    }
                    catch (OperationCanceledException)
                    {
                        // The old source is spent, so a fresh one is created for later clicks. The
                        // task itself was already marked canceled by the registration.
                        _tokenSource = new CancellationTokenSource();
                        Utils_WPF.Invoke(Dispatcher, () => 
                        { 
                            Processing = false;
                            if (Initial)
                                Initial = false;
                        }, DispatcherPriority.Normal);
                        ctr.Dispose();
                    }
                    catch (Exception exc)
                    {
                        // Any other failure clears Processing and faults the returned task with
                        // the exception.
                        Utils_WPF.Invoke(Dispatcher, () => 
                        { 
                            Processing = false;
                        }, DispatcherPriority.Normal);
                        tcs.SetException(exc);
                        ctr.Dispose();
                    }
                }
                else
                {
                    // No route list is loaded at all, so nothing is pinged and the task returns
                    // false.
                    Utils_WPF.Invoke(Dispatcher, () =>
                    {
                        Processing = false;
                    }, DispatcherPriority.Normal);
                    tcs.SetResult(false);
                    ctr.Dispose();
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Pings each route Settings.Count times and adds the route's Latency to every reply. A
        /// route is good when its average is below PingTimeLimit and it has fewer than 4 errors,
        /// otherwise bad, and a route with no replies is dropped. With firstIP the first good route
        /// is returned at once. An empty list returns null before any cancellation check.
        /// </summary>
        private IPPerformanceInfo GetBestIP(List<IP> connectionList, bool firstIP, CancellationToken token, bool silent = false)
        {
            if (connectionList.Count == 0) { return null; }
            if (!silent && token.IsCancellationRequested)
            { 
                token.ThrowIfCancellationRequested();
            }

            #region vars

            List<IPPerformanceInfo> bestIPList = new List<IPPerformanceInfo>();
            List<IPPerformanceInfo> bestOfTheBadIPList = new List<IPPerformanceInfo>();
            IPPerformanceInfo bestIP = null;

            #endregion

            if (!silent)
            {
                Utils_WPF.Invoke(Dispatcher, () =>
                    {
                        pb1.Minimum = 0;
                        // The maximum is one step above the number of planned pings. Routes that
                        // stop pinging early leave their remaining steps unfilled.
                        pb1.Maximum = (connectionList.Count * _worker.Settings.Count) + 1;
                        pb1.Value = 0;
                    }, DispatcherPriority.Normal);
            }
            for (int i = 0; i < connectionList.Count; i++)
            {
                var address = connectionList[i];
                long maxPing = 0; long minPing = 0; double averagePing = 0; int errorCount = 0; bool firstPing = true;
                int pingErrorCount = 0;
                for (int j = 0; j < _worker.Settings.Count; j++)
                {
                    // Ten consecutive failures end the route and count as total failure. This can
                    // only happen when Settings.Count is above 10.
                    if (pingErrorCount >= 10)
                    {
                        errorCount = _worker.Settings.Count;
                        break;
                    }

                    // -1 counts as one failure and the loop continues. -2 marks the whole route as
                    // failed and stops pinging it, with a log entry unless silent.
                    long pingTime = IPPing.PingIP(address.IPName, token, true);
                    if (pingTime == -1)
                    {
                        pingErrorCount++;
                        errorCount++;
                    }
                    else if (pingTime == -2)
                    {
                        pingErrorCount++;
                        errorCount = _worker.Settings.Count;
                        if (silent)
                        {
                            break;
                        }

                        WriteLog(_resourceManager.GetString("_pingError", _currentCulture), LogLayer.Critical);
                        break;
                    }
                    else
                    {
                        pingErrorCount = 0;
                        // Latency is added before the statistics. A 20 ms reply on a route with
                        // Latency 15 counts as 35.
                        pingTime += address.Latency;
                        averagePing += pingTime;
                        if (pingTime > maxPing)
                        {
                            maxPing = pingTime;
                        }

                        // minPing starts at 0, so this test cannot fire until firstPing has set it
                        // from the first reply. With replies 35 then 30, the minimum ends at 30.
                        if (pingTime < minPing)
                        {
                            minPing = pingTime;
                        }

                        if (firstPing)
                        {
                            minPing = pingTime;
                            firstPing = false;
                        }
                    }
                    if (!silent)
                    {
                        Utils_WPF.Invoke(Dispatcher, () => { pb1.Value += 1; }, DispatcherPriority.Normal);
                    }
                }

                // A route with no successful reply goes into neither list, so it can never be
                // chosen.
                if (errorCount == _worker.Settings.Count)
                {
                    if (!silent)
                    {
                        WriteLog(address.ServerName + " " + address + _resourceManager.GetString("_notResponding", _currentCulture), LogLayer.Critical);
                    }
                }
                else
                {
                    // Averages only the replies. With Count 4, one failure and replies summing to
                    // 105, the average is 105 / 3 = 35.
                    averagePing = averagePing / (_worker.Settings.Count - errorCount);
                    if (!silent)
                    {

                        WriteLog(Utils.Frm(_resourceManager.GetString("_traceInfo", _currentCulture),
                            address.ToString().Qt(),
                            averagePing.ToString("0.#"),
                            maxPing,
                            minPing,
                            errorCount),
                            LogLayer.User);
                    }

                    // Non-short-circuit & is used, so every part is evaluated. With firstIP false
                    // this returns nothing, and the route is sorted into one of the two lists
                    // below.
                    if (averagePing < _worker.Settings.PingTimeLimit & errorCount < 4 & firstIP) //Dirty logic for quick connection
                    {
                        return new IPPerformanceInfo { IP = address, AveragePing = averagePing, ErrorsCount = errorCount };
                    }
                    if (averagePing < _worker.Settings.PingTimeLimit & errorCount < 4)
                    {
                        bestIPList.Add(new IPPerformanceInfo { IP = address, AveragePing = averagePing, ErrorsCount = errorCount });
                    }
                    else
                    {
                        bestOfTheBadIPList.Add(new IPPerformanceInfo { IP = address, AveragePing = averagePing, ErrorsCount = errorCount });
                    }
                }
            }

            return ReturnBestIP(bestIPList, bestOfTheBadIPList, ref bestIP);
        }

        /// <summary>
        /// Good routes win outright. If there are none, the best bad route is returned with an
        /// extra "not suitable" note. If both lists are empty it logs and returns null, and callers
        /// treat null as "no route answered".
        /// </summary>
        private IPPerformanceInfo ReturnBestIP(List<IPPerformanceInfo> bestIPList, List<IPPerformanceInfo> bestOfTheBadIPList, ref IPPerformanceInfo bestIP)
        {
            if (bestIPList.Count != 0)
            {
                bestIP = GetBestIPFromList(bestIPList);
                WriteLog(Utils.Frm(_resourceManager.GetString("_routeSelect", _currentCulture), bestIP),
                         LogLayer.User);
                return bestIP;
            }
            else if (bestOfTheBadIPList.Count != 0)
            {
                bestIP = GetBestIPFromList(bestOfTheBadIPList);
                WriteLog(Utils.Frm(_resourceManager.GetString("_routeSelect", _currentCulture), bestIP),
                         LogLayer.User);
                WriteLog(_resourceManager.GetString("_connNotSuit", _currentCulture), LogLayer.User);
                return bestIP;
            }
            else
            {
                WriteLog(_resourceManager.GetString("_noAddressReply", _currentCulture), LogLayer.CriticalExpand);
                return null;
            }
        }

        /// <summary>
        /// Clears Initial, since a choice is being made. It then narrows the list to the
        /// button-selected prefix once, if there is one, and picks the fewest errors, with the
        /// lower average breaking a tie. Example: A(1 error, 30) is taken first, B(0, 50) replaces
        /// it with fewer errors, and C(0, 40) replaces B with the same errors and a lower average,
        /// so C wins.
        /// </summary>
        private IPPerformanceInfo GetBestIPFromList(List<IPPerformanceInfo> best)
        {
            var averagePing = 0d;
            var errorCount = 0;
            var firstAdr = true;

            IPPerformanceInfo result = null;

            Utils_WPF.Invoke(Dispatcher, () => { if (Initial) Initial = false; }, DispatcherPriority.Normal);

            // The recorded prefix is cleared whether or not it matched, so a button press made
            // during start-up affects only the next selection. With no match, the first
            // candidate's prefix is named in the log.
            if (!string.IsNullOrEmpty(_serverSelected))
            {
                var selectedServer = best.Where(b => b.IP.ServerPrefix == _serverSelected);

                if (selectedServer.Count() != 0)
                {
                    best = selectedServer.ToList();
                }
                else
                {
                    WriteLog(string.Format(_resourceManager.GetString("_connProblemChck", _currentCulture),
                        _serverSelected,
                        best.FirstOrDefault().IP.ServerPrefix),
                        LogLayer.Critical);
                }

                _serverSelected = string.Empty;
            }

            // The first candidate seeds the comparison. A later candidate replaces it only when it
            // is strictly better, so on a full tie the earlier one stays.
            foreach (var candidate in best)
            {
                if (firstAdr)
                {
                    averagePing = candidate.AveragePing;
                    errorCount = candidate.ErrorsCount;
                    result = candidate;
                    firstAdr = false;
                    continue;
                }
                if (candidate.ErrorsCount < errorCount)
                {
                    errorCount = candidate.ErrorsCount;
                    averagePing = candidate.AveragePing;
                    result = candidate;
                    continue;
                }
                if (candidate.ErrorsCount == errorCount & candidate.AveragePing < averagePing)
                {
                    errorCount = candidate.ErrorsCount;
                    averagePing = candidate.AveragePing;
                    result = candidate;
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// With ShowAdditionalInfoInLog, layers below User are raised to User. On the dispatcher
        /// each entry goes to NLog. Critical and higher also shows a tray balloon, and
        /// CriticalExpand and higher is sent to the service as "error" for the Error layer and
        /// "warn" otherwise.
        /// </summary>
        public void WriteLog(string message, LogLayer layer = LogLayer.User, string data = null)
        {
            // An empty message stops in the debugger when one is attached, and is then logged as
            // usual.
            if(Utils.IsNullOrEmpty(message) && Debugger.IsAttached)
            {
                Debugger.Break();
            }

            if (_worker.Settings != null)
            {
                if (_worker.Settings.ShowAdditionalInfoInLog && layer < LogLayer.User)
                {
                    layer = LogLayer.User;
                }
            }

            Utils_WPF.Invoke(Dispatcher, () =>
            {
                _logger.Info(Utils.Frm("WriteLog(). Layer: {0}, Message: {1}", layer, message));
                if(layer >= LogLayer.Critical)
                    Notify.ShowBalloonTip(_process == null ? "QUIK Launcher" : string.Format("QUIK Launcher. QUIK {0}", _process.MainModule.FileName), message, BalloonIcon.Info);
                if (layer >= LogLayer.CriticalExpand)
                    _worker.WriteMessageToService(layer == LogLayer.Error ? "error" : "warn", message, null, data);
            }, DispatcherPriority.Normal);
        }

        
        #region configs

        /// <summary>
        /// Under a debugger it tries a fixed development path first. It then checks the application
        /// base directory and the parent-based candidates for info.exe and returns the first hit.
        /// If all fail it throws UserException, which QuikDirectory turns into an empty string.
        /// </summary>
        private string FindQuikDirectory()
        {
            if (Debugger.IsAttached)
            {
                if (Directory.Exists(@"C:\quik\QUIK Junior\"))
                {
                    return @"C:\quik\QUIK Junior\";
                }
                else
                {
                    Debugger.Break();
                }
            }

            string quikGuess = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Utils.PathCombine(quikGuess, "info.exe")))
            {
                return quikGuess;
            }

            try
            {
                // Each parent lookup has its own try, so a failure here, such as a path at the
                // root, still lets the next candidate be tried.
                string quikGuess2 = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
                if (File.Exists(Utils.PathCombine(quikGuess2, "info.exe")))
                {
                    return quikGuess2;
                }
            }
            catch (Exception)
            {
                //nothing
            }

            try
            {
                string quikGuess3 = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
                if (File.Exists(Utils.PathCombine(quikGuess3, "info.exe")))
                {
                    return quikGuess3;
                }
            }
            catch (Exception)
            {
                //nothing
            }
                

            throw new UserException(_resourceManager.GetString("_wrongAppPath", _currentCulture));
        }

        /// <summary>
        /// Replaces IPData from the service. If that call throws, it logs and keeps the previous
        /// data. With CheckIPCfgFile it writes the active routes, ordered by Number, one
        /// IPCfgString per CRLF-separated line, to IP.cfg in the program directory. It always
        /// relabels the slots afterwards.
        /// </summary>
        private IPDataSet ReadIPList()
        {
            try
            {
                _worker.Settings.IPData = _worker.Service.GetIPData();
            }
            catch (Exception exc)
            {
                WriteLog(Utils.FrmQt(_resourceManager.GetString("_routUpdFail", _currentCulture), exc), LogLayer.Critical);
            }

            if (_worker.Settings.CheckIPCfgFile)
            {
                string ipConfig =
                    _worker.Settings.IPData.ActiveIPList.
                                                         OrderBy(ip => ip.Number).
                                                         Where(a => a.IsActive).
                                                         Select(ip => ip.IPCfgString).
                                                         JoinEx("\r\n");
                string cfgDir = Utils.PathCombine(QuikDirectory, "IP.cfg");
                // An empty route set leaves any existing IP.cfg untouched instead of emptying it.
                if (ipConfig != string.Empty)
                {
                    try
                    {
                        Utils.File_WriteAllText(cfgDir, ipConfig);
                    }
                    catch (Exception exc)
                    {
                        // A failed write is only logged at User level, and the refresh continues.
                        WriteLog(Utils.FrmQt(_resourceManager.GetString("_fileAccessFail", _currentCulture), cfgDir, exc), LogLayer.User);
                    }
                }
            }

            HandleActivities();

            return _worker.Settings.IPData;
        }

        /// <summary>
        /// Queued on the dispatcher, it maps distinct prefixes from the full list to the two slots,
        /// leaving out a prefix named "reserv" in any case. Slot 1 takes "M1" or its current Name,
        /// else the first prefix. Slot 2 takes "B7" or its current Name, else the next prefix, else
        /// the reserve. With prefixes [X, Y, reserv] and default slot names, the result is X and Y.
        /// </summary>
        private void HandleActivities()
        {
            try
            {
                Utils_WPF.BeginInvoke(Dispatcher, () =>
                {
                    var serverPrefixes = _worker.Settings.IPData.IPList == null ?
                                    null :
                                    _worker.Settings.IPData.IPList.GroupBy(s => s.ServerPrefix).Select(g => g.Key);

                    string pref1 = string.Empty, pref2 = string.Empty;
                    bool m1Accessable = false, b7Accessable = false;
                    if (serverPrefixes != null && serverPrefixes.Count() > 1)
                    {
                        var prefixList = serverPrefixes.ToList();
                        string reserve = prefixList.FirstOrDefault(p => p.ToLower() == "reserv");
                        bool reserveAccessable = false;
                        if (!string.IsNullOrEmpty(reserve))
                        {
                            prefixList = prefixList.Where(p => p != reserve).ToList();
                        }

                        pref1 = prefixList.Where(p => p == "M1" | p == M1Status.Name).FirstOrDefault();

                        if (string.IsNullOrEmpty(pref1))
                        {
                            pref1 = prefixList.ElementAt(0);
                        }

                        // A slot counts as accessible when at least one active route carries its
                        // prefix.
                        m1Accessable = _worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == pref1).Count() > 0;

                        if (prefixList.Count > 1)
                        {
                            pref2 = prefixList.Where(p => p == "B7" | p == B7Status.Name).FirstOrDefault();

                            if (string.IsNullOrEmpty(pref2))
                            {
                                pref2 = prefixList.Where(s => (s != pref1) && (s != reserve)).FirstOrDefault();
                                if (string.IsNullOrEmpty(pref2))
                                {
                                    pref2 = reserve;
                                    b7Accessable = reserveAccessable;
                                }
                            }

                            b7Accessable = _worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == pref2).Count() > 0;
                        }
                        else
                        {
                            // Only one prefix is left after the reserve is removed, so slot 2 gets
                            // the reserve name, or null when there is no reserve.
                            pref2 = reserve;
                            b7Accessable = reserveAccessable;
                        }
                    }
                    else if (serverPrefixes != null && serverPrefixes.Count() > 0)
                    {
                        // A single prefix fills only slot 1, and slot 2 keeps an empty name.
                        pref1 = serverPrefixes.ElementAt(0);
                        m1Accessable = _worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == pref1).Count() > 0;
                    }

                    M1Status.Name = pref1;
                    M1Status.DisplayName = pref1;
                    // An inaccessible slot drops to None. An accessible one is raised from None to
                    // Accessable, and an Active slot keeps its state.
                    if (!m1Accessable)
                    {
                        M1Status.State = State.None;
                    }
                    else if (M1Status.State == State.None)
                    {
                        M1Status.State = State.Accessable;
                    }

                    B7Status.Name = pref2;
                    B7Status.DisplayName = pref2;
                    if (!b7Accessable)
                    {
                        B7Status.State = State.None;
                    }
                    else if (B7Status.State == State.None)
                    {
                        B7Status.State = State.Accessable;
                    }
                    
                    _settingsWin?.Update(m1Accessable, b7Accessable);
                }, DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// A route whose prefix equals slot 1's Name activates slot 1, and any other prefix
        /// activates slot 2. The other slot becomes Accessable only if it has active routes, and it
        /// is never set back to None here. A null route changes nothing.
        /// </summary>
        private void SwitchCurrentServer(IP serverInfo)
        {
            if (serverInfo != null)
            {
                if (serverInfo.ServerPrefix == M1Status.Name)
                {
                    M1Status.State = State.Active;
                    if (_worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == B7Status.Name).Count() > 0)
                    {
                        B7Status.State = State.Accessable;
                    }
                }
                else
                {
                    B7Status.State = State.Active;
                    if (_worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == M1Status.Name).Count() > 0)
                    {
                        M1Status.State = State.Accessable;
                    }
                }
            }
        }

        #endregion

        #endregion

        #region event handlers

        #region servers and keys

        /// <summary>
        /// While Initial is true the start-up connection is still running, so the click only
        /// records the server for GetBestIPFromList. Afterwards the click reconnects to that server
        /// and passes CleanUpOnStart as the clean-up flag.
        /// </summary>
        private void m1Btn_Click(object sender, RoutedEventArgs e)
        {
            if (!Initial)
            {
                ConnectToBestServer(_tokenSource.Token, M1Status.Name, _worker.Settings.CleanUpOnStart).ContinueWith(t =>
                {
                    if (t.Result)
                    {
                        Utils_WPF.Invoke(Dispatcher,
                            () =>
                            {
                                if (_worker.MinimizeToTray)
                                {
                                    Visibility = System.Windows.Visibility.Hidden;
                                }
                                else
                                {
                                    WindowState = WindowState.Minimized;
                                }
                            }
                            , DispatcherPriority.Normal);
                    }
                }, _tokenSource.Token);
            }
            else
            {
                _serverSelected = M1Status.Name;
            }
        }

        /// <summary>
        /// Same as m1Btn_Click for the second slot. While Initial is true it only records the
        /// prefix. After that it reconnects with that prefix as the preference and hides or
        /// minimises the window when the task returns true.
        /// </summary>
        private void b7Btn_Click(object sender, RoutedEventArgs e)
        {
            if (!Initial)
            {
                ConnectToBestServer(_tokenSource.Token, B7Status.Name, _worker.Settings.CleanUpOnStart).ContinueWith(t =>
                {
                    if (t.Result)
                    {
                        Utils_WPF.Invoke(Dispatcher,
                            () =>
                            {
                                if (_worker.MinimizeToTray)
                                {
                                    Visibility = System.Windows.Visibility.Hidden;
                                }
                                else
                                {
                                    WindowState = WindowState.Minimized;
                                }
                            }
                            , DispatcherPriority.Normal);
                    }
                }, _tokenSource.Token);
            }
            else
            {
                _serverSelected = B7Status.Name;
            }
        }

        #endregion

        #region tray

        /// <summary>
        /// Middle and left tray clicks both restore the window through the menu handler.
        /// </summary>
        private void MyNotifyIcon_OnTrayMiddleMouseDown(object sender, RoutedEventArgs e)
        {
            ShowMainWindowMenuItem_Click(sender, e);
        }

        private void MyNotifyIcon_OnTrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            ShowMainWindowMenuItem_Click(sender, e);
        }

        /// <summary>
        /// Show brings back a window hidden for the tray, and WindowState undoes minimising. The
        /// worker records the command name and start time first.
        /// </summary>
        private void ShowMainWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _worker.LastCommandName = "ShowMainWindowMenuItem_Click";
            _worker.LastCommandStartDate = DateTime.Now;
            Show();
            WindowState = WindowState.Normal;
            Focus();
        }

        /// <summary>
        /// Setting _closing before Close sends the close through the full shutdown path in
        /// MainWindow_Closing.
        /// </summary>
        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _worker.LastCommandName = "MyNotifyIcon_OnTrayMouseDoubleClick";
            _worker.LastCommandStartDate = DateTime.Now;
            _closing = true;
            Close();
        }

        #endregion

        #region PropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null name raises the change for every property, by the PropertyChangedEventArgs
        /// convention.
        /// </summary>
        protected void RaisePropertyChangedStr(string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Turns a property-access lambda into its name through Utils.GetPropertyName, so renames
        /// do not leave stale string literals.
        /// </summary>
        protected void RaisePropertyChanged(System.Linq.Expressions.Expression<System.Func<object>> expression)
        {
            RaisePropertyChangedStr(Utils.GetPropertyName(expression));
        }

        #endregion

        /// <summary>
        /// Takes the full shutdown path, the same as the tray exit item.
        /// </summary>
        private void exitBtn_Click(object sender, RoutedEventArgs e)
        {
            _closing = true;
            Close();
        }

        /// <summary>
        /// Cancels any running connection and works out slot labels for the dialog. Unlike
        /// HandleActivities, it keeps the reserve prefix, falls back to the second prefix by
        /// position, and uses the default labels when there is only one prefix. The main window
        /// stays hidden while the modal dialog is open.
        /// </summary>
        private void settingsBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cancelling also sends any running ConnectToBestServer into its cancellation
                // path, which clears Processing and Initial.
                _tokenSource.Cancel();
                var serverPrefixes = _worker.Settings.IPData.IPList == null ? 
                                     null : 
                                     _worker.Settings.IPData.IPList.GroupBy(s => s.ServerPrefix).Select(g => g.Key);

                bool m1Accessable = false, b7Accessable = false;
                string pref1 = srv1NameTxt, pref2 = srv2NameTxt;
                if (serverPrefixes != null && serverPrefixes.Count() > 1)
                {
                    pref1 = serverPrefixes.Where(p => p == "M1" | p == M1Status.Name).FirstOrDefault();
                    if (string.IsNullOrEmpty(pref1))
                    {
                        pref1 = serverPrefixes.ElementAt(0);
                    }
                    m1Accessable = _worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == pref1).Count() > 0;

                    pref2 = serverPrefixes.Where(p => p == "B7" | p == B7Status.Name).FirstOrDefault();

                    if (string.IsNullOrEmpty(pref2))
                    {
                        pref2 = serverPrefixes.ElementAt(1);
                    }
                    b7Accessable = _worker.Settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == pref2).Count() > 0;
                }

                _settingsWin = new SettingsWindow(_worker.Settings, new Tuple<string, bool>(pref1, m1Accessable), new Tuple<string, bool>(pref2, b7Accessable));

                _settingsWin.Closed += (s, args) =>
                {
                    Visibility = System.Windows.Visibility.Visible;
                };

                _settingsWin.Closing += (s, args) =>
                {
                    // Runs on every close, OK or cancel, because the click canceled the previous
                    // source.
                    _tokenSource = new CancellationTokenSource();
                    Settings set = _settingsWin.GetCurrentSettings();
                    if (_settingsWin.DialogResult == true)
                    {
                        _worker.UpdateSettings(
                            set.ShowAdditionalInfoInLog, set.CheckIPCfgFile, set.CleanUpOnStart, set.Server1Check, set.Server2Check,
                            set.MinimizeToTray, set.Culture);

                        // _currentCulture selects the resource strings used in log messages from
                        // now on.
                        _currentCulture = new CultureInfo(set.Culture);
                        _worker.SaveSettings();

                        // The restart applies the same preference rules as start-up: an unchecked
                        // server 1 prefers the B7 slot, an unchecked server 2 prefers M1, and the
                        // second rule wins when both apply.
                        if(_settingsWin.Restart)
                        {
                            Utils_WPF.Invoke(Dispatcher, () =>
                            {
                                string preferredServer = string.Empty;
                                if (_worker.Settings.IPData.IPList != null)
                                {
                                    if (!_worker.Settings.Server1Check)
                                    {
                                        preferredServer = _worker.Settings.IPData.ActiveIPList.Select(a => a.ServerPrefix).Where(p => p == "B7" | p == B7Status.Name).FirstOrDefault();
                                    }

                                    if (!_worker.Settings.Server2Check)
                                    {
                                        preferredServer = _worker.Settings.IPData.ActiveIPList.Select(a => a.ServerPrefix).Where(p => p == "M1" | p == M1Status.Name).FirstOrDefault();
                                    }
                                }
                                ConnectToBestServer(_tokenSource.Token, preferredServer, _worker.Settings.CleanUpOnStart);
                            }, DispatcherPriority.Normal);
                        }
                    }
                    else if(_worker.Settings.Culture != set.Culture) 
                    {
                        //rollback culture in case of cancel button in settings
                        CultureInfo ci = new CultureInfo(_worker.Settings.Culture);
                        CultureManager.UICulture = ci;
                        System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                        System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                    }
                };

                // ShowDialog blocks until the dialog closes, and its Closed handler makes this
                // window visible again.
                Visibility = System.Windows.Visibility.Hidden;
                _settingsWin.ShowDialog();
            }
            catch(Exception ex)
            {
                WriteLog(ex.Message, LogLayer.Critical);
            }
        }

        /// <summary>
        /// The minimise caption button is routed through Close with _closing false, so
        /// MainWindow_Closing cancels the close and hides to the tray or minimises according to
        /// MinimizeToTray. The close caption button sets _closing and ends the process.
        /// </summary>
        private void CaptionButtons_ButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != null)
            {
                Button button = (e.OriginalSource as Button);

                if (button.Command == Microsoft.Windows.Shell.SystemCommands.MinimizeWindowCommand)
                {
                    e.Handled = true;
                    _closing = false;
                    Close();
                }
                else if (button.Command == Microsoft.Windows.Shell.SystemCommands.CloseWindowCommand)
                {
                    _closing = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// Passes the localized "_link" resource string to Process.Start, which hands it to the
        /// shell.
        /// </summary>
        private void logoBtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(_resourceManager.GetString("_link", _currentCulture));
        }

        #endregion
    }
}
