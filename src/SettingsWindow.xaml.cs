/*
 * Lets the user edit a working copy of the launcher's Settings, trace routes to the chosen servers
 * and read the results in a rich-text log. The constructor clones the given settings and loads the
 * checkboxes from the copy. Click handlers write each change back into that copy, which the caller
 * reads through GetCurrentSettings once DialogResult is set. traceBtn_Click picks the active IPs
 * for the ticked servers, and DoTrace starts one TraceRoute per IP on a worker task. Each
 * Tracert_Done writes a report, and the shared _traceCount lets the last one end the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Resources;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuikLauncher
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// All three default to false and use BindsTwoWayByDefault, so a XAML binding to them
        /// writes back without declaring its mode.
        /// </summary>
        public static readonly DependencyProperty M1InAirProperty = DependencyProperty.Register("M1InAir", typeof(bool), typeof(SettingsWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty B7InAirProperty = DependencyProperty.Register("B7InAir", typeof(bool), typeof(SettingsWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty TraceRunningProperty = DependencyProperty.Register("TraceRunning", typeof(bool), typeof(SettingsWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Copy made by Clone in the constructor. Every checkbox, server and language handler
        /// writes here rather than to the object passed in.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Counts the traces still waiting for Done. DoTrace adds to it on a worker task and
        /// Tracert_Done decrements it, so both go through Interlocked.
        /// </summary>
        private int _traceCount = 0;
        private ResourceManager _resourceManager;
        private CultureInfo _currentCulture;
        private string _m1Pref;
        private string _b7Pref;
        /// <summary>
        /// Maps display names to culture names. The combo lists these pairs, and
        /// langCombo_SelectionChanged builds a CultureInfo from the selected value.
        /// </summary>
        private Dictionary<string, string> _cultures = new Dictionary<string, string>(2) { { "English", "en-US" }, { "Русский", "ru-RU" } };

        public bool TraceRunning
        {
            get { return (bool)GetValue(TraceRunningProperty); }
            set { SetValue(TraceRunningProperty, value); }
        }

        public bool M1InAir
        {
            get { return (bool)GetValue(M1InAirProperty); }
            set { SetValue(M1InAirProperty, value); }
        }

        public bool B7InAir
        {
            get { return (bool)GetValue(B7InAirProperty); }
            set { SetValue(B7InAirProperty, value); }
        }
        /// <summary>
        /// Within this window it is set only by restartBestConnBtn_Click, together with
        /// DialogResult true, so a restart request can be told apart from Apply.
        /// </summary>
        public bool Restart = false;

        /// <summary>
        /// In each tuple, Item1 is a server prefix used to label a checkbox and Item2 is that
        /// server's initial airing flag.
        /// </summary>
        public SettingsWindow(Settings settings, Tuple<string, bool> m1IsAiring, Tuple<string, bool> b7IsAiring)
        {
            InitializeComponent();

            _resourceManager = QuikLauncher.Resources.Localization.ResourceManager;
            _currentCulture = QuikLauncher.Resources.Localization.Culture;
            _settings = (Settings)settings.Clone();
            srvr1Check.IsChecked = _settings.Server1Check;
            srvr2Check.IsChecked = _settings.Server2Check;
            checkIpCfgChk.IsChecked = _settings.CheckIPCfgFile;
            clearTempFilesChk.IsChecked = _settings.CleanUpOnStart;
            minimizeToTrayChk.IsChecked = _settings.MinimizeToTray;
            _m1Pref = m1IsAiring.Item1;
            _b7Pref = b7IsAiring.Item1;

            // This must come after the clone assignment, because TagControls reads the IP list
            // from _settings.
            TagControls(m1IsAiring.Item1, b7IsAiring.Item1);
            M1InAir = m1IsAiring.Item2;
            B7InAir = b7IsAiring.Item2;

            langCombo.ItemsSource = _cultures;
            // If the saved culture matches neither entry, FirstOrDefault yields a default pair
            // with a null key and value, not null.
            langCombo.SelectedItem = _cultures.FirstOrDefault(c => c.Value == _settings.Culture);
        }

        /// <summary>
        /// Returns the working copy itself, so it holds every change made in the window whether the
        /// user applied or cancelled.
        /// </summary>
        public Settings GetCurrentSettings()
        {
            return _settings;
        }

        private void TagControls(string serv1Name, string serv2Name)
        {
            // Gives the distinct server prefixes, or null when there is no IP list. The query is
            // lazy, so Count and each FirstOrDefault enumerate IPList again.
            var srvPrefixList = _settings.IPData.IPList == null ? null : _settings.IPData.IPList.GroupBy(s => s.ServerPrefix).Select(g => g.Key);

            // With one prefix or none, the checkboxes are left unchanged. With prefixes A, A and B
            // there are two keys, so both boxes are relabelled, and a name missing from the list
            // sets that box's Content and Tag to null.
            if (srvPrefixList != null && srvPrefixList.Count() > 1)
            {
                string pref1 = srvPrefixList.FirstOrDefault(p => p == serv1Name);
                string pref2 = srvPrefixList.FirstOrDefault(p => p == serv2Name);

                Utils_WPF.BeginInvoke(Dispatcher, () =>
                {
                    srvr1Check.Content = pref1;
                    srvr1Check.Tag = pref1;

                    srvr2Check.Content = pref2;
                    srvr2Check.Tag = pref2;
                });
            }
        }

        /// <summary>
        /// Sets the airing flags through the dispatcher. The server checkbox handlers read them on
        /// their next click.
        /// </summary>
        public void Update(bool m1IsAiring, bool b7IsAiring)
        {
            Utils_WPF.Invoke(Dispatcher, () =>
            {
                M1InAir = m1IsAiring;
                B7InAir = b7IsAiring;
            });
        }

        private void checkIpCfgChk_Click(object sender, RoutedEventArgs e)
        {
            _settings.CheckIPCfgFile = checkIpCfgChk.IsChecked.Value;
        }

        private void clearTempFilesChk_Click(object sender, RoutedEventArgs e)
        {
            _settings.CleanUpOnStart = clearTempFilesChk.IsChecked.Value;
        }

        private void srvr2Check_Click(object sender, RoutedEventArgs e)
        {
            bool isServ2Checked = srvr2Check.IsChecked.Value;
            bool isServ1Checked = srvr1Check.IsChecked.Value;

            // Unticking server 2 is refused while M1InAir is false: the message is shown, the box
            // is ticked again and nothing is saved.
            if (!isServ2Checked && !M1InAir)
            {
                MessageBox.Show(_resourceManager.GetString("_oneSrvrAvailbl", _currentCulture));
                this.srvr2Check.IsChecked = true;
                return;
            }
            else
            {
                // Reached when server 2 stays ticked or M1 is airing. If server 1 is off, it is
                // switched on and saved, so one box stays ticked; Server2Check is written only in
                // the else branch.
                if (isServ1Checked == false)
                {
                    _settings.Server1Check = true;
                    srvr1Check.IsChecked = true;
                }
                else
                {
                    _settings.Server2Check = isServ2Checked;
                }
            }
        }

        private void srvr1Check_Click(object sender, RoutedEventArgs e)
        {
            bool isServ1Checked = srvr1Check.IsChecked.Value;
            bool isServ2Checked = srvr2Check.IsChecked.Value;

            // Mirrors srvr2Check_Click. Unticking server 1 is refused while B7InAir is false, and
            // whenever server 2 is off it is switched on.
            if (!isServ1Checked && !B7InAir)
            {
                MessageBox.Show(_resourceManager.GetString("_oneSrvrAvailbl", _currentCulture));
                this.srvr1Check.IsChecked = true;
                return;
            }
            else
            {
                if (isServ2Checked == false)
                {
                    _settings.Server2Check = true;
                    srvr2Check.IsChecked = true;
                }
                else
                {
                    _settings.Server1Check = isServ1Checked;
                }
            }
        }

        private void apply_Click(object sender, RoutedEventArgs e)
        {
            if (!srvr1Check.IsChecked.Value && !srvr2Check.IsChecked.Value)
            {
                MessageBox.Show(_resourceManager.GetString("_noSrvrSelect", _currentCulture));
                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void traceBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!srvr1Check.IsChecked.Value && !srvr2Check.IsChecked.Value)
            {
                MessageBox.Show(_resourceManager.GetString("_selectSrvr", _currentCulture), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            ExtendedExpander.IsExpanded = true;
            this.WriteLogSeparator();
            this.WriteLog(_resourceManager.GetString("_tracing", _currentCulture), LogLayer.User);

            Utils_WPF.Invoke(Dispatcher, () =>
            {
                tracePb.Minimum = 0;
                tracePb.Value = 0;
                // The maximum is the whole active list plus one, while DoTrace adds one for each
                // IP it starts. With four active IPs and two traced, the bar stops at 2 of 5.
                tracePb.Maximum = _settings.IPData.ActiveIPList.Count + 1;
                TraceRunning = true;
            });

            List<QuikLauncherService.IP> ipList = null;

            // When both boxes are ticked, every active IP is used whatever its prefix. Otherwise
            // the list is filtered by the prefix that TagControls stored in the ticked box's Tag.
            if (srvr1Check.IsChecked.Value && srvr2Check.IsChecked.Value)
            {
                ipList = _settings.IPData.ActiveIPList.Where(a => a.IsActive).ToList();
            }
            else
            {
                if (srvr1Check.IsChecked.Value)
                {
                    ipList = _settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == (string)srvr1Check.Tag).Where(a => a.IsActive).ToList();
                }
                if (srvr2Check.IsChecked.Value)
                {
                    ipList = _settings.IPData.ActiveIPList.Where(s => s.ServerPrefix == (string)srvr2Check.Tag).Where(a => a.IsActive).ToList();
                }

                // ipList is never null here, because the guard above requires a ticked box. If no
                // active IP has the selected prefix, all of ActiveIPList is traced without the
                // IsActive filter, and a critical line names the ticked servers and every prefix.
                // For example, box 1 ticked with list prefixes A and B gives the arguments "1" and
                // "A,B".
                if (ipList.Count == 0)
                {
                    ipList = _settings.IPData.ActiveIPList;
                    string allSrv = string.Join(",", _settings.IPData.ActiveIPList.GroupBy(i => i.ServerPrefix).Select(gr => gr.Key).ToList());
                    var serverList = new List<string>();
                    if (srvr1Check.IsChecked.Value) serverList.Add("1");
                    if (srvr2Check.IsChecked.Value) serverList.Add("2");

                    WriteLog(string.Format(_resourceManager.GetString("_connectionTrouble", _currentCulture), string.Join(",", serverList), allSrv), LogLayer.Critical);
                }
            }
            // The returned task is not awaited. The handler returns at once, and results arrive
            // through Tracert_Done.
            DoTrace(ipList);
        }

        private Task<bool> DoTrace(List<QuikLauncherService.IP> ipList)
        {
            // Completes with true once every trace has been started, not finished, or with false
            // if starting one throws.
            var result = new TaskCompletionSource<bool>();

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The counter takes every trace before the first starts, so it reaches zero
                    // only when the last one is done.
                    System.Threading.Interlocked.Add(ref _traceCount, ipList.Count);
                    for (int j = 0; j < ipList.Count; j++)
                    {
                        var ipItem = ipList[j];

                        var trace = new TraceRoute();
                        // Subscribing before StartTrace means a Done raised during the start still
                        // reaches Tracert_Done.
                        trace.tracert.Done += Tracert_Done;
                        trace.StartTrace(ipItem.IPName, ipItem.ServerName);

                        Utils_WPF.Invoke(Dispatcher, () => tracePb.Value++);
                    }

                    result.SetResult(true);
                }
                catch (Exception e)
                {
                    WriteLog(e.Message, LogLayer.Critical);

                    Utils_WPF.Invoke(Dispatcher, () =>
                    {
                        TraceRunning = false;
                    });

                    result.SetResult(false);
                }
            });

            return result.Task;
        }

        /// <summary>
        /// Handles one finished trace. The sender is cast to Tracert, whose nodes give the hop
        /// count, the summed round-trip time and one line per hop.
        /// </summary>
        private void Tracert_Done(object sender, EventArgs e)
        {
            Tracert tracert = (Tracert)sender;
            var nodes = tracert.Nodes.ToList();

            // The summed time is in milliseconds: hops of 10, 20 and 30 ms give 60 ms, which
            // ToStringForStopwatch formats. Each hop line has the shape that the TimedOut pattern
            // in logTxt_TextChanged looks for.
            string strDone = Utils.Frm(
                            _resourceManager.GetString("_traceLog", _currentCulture),
                            tracert.ServerName,
                            tracert.HostNameOrAddress,
                            nodes.Count,
                            Utils.ToStringForStopwatch(TimeSpan.FromMilliseconds(nodes.Sum(n => n.RoundTripTime))), _resourceManager.GetString("_secondsShrt", _currentCulture)

                            ) + Utils.p + Utils.JoinEx(nodes.Select(n => Utils.Frm("IP: {0}, TripTime: {1} {2}, Status: {3};", n.Address, Utils.ToStringForStopwatch(TimeSpan.FromMilliseconds(n.RoundTripTime)), _resourceManager.GetString("_secondsShrt", _currentCulture), n.Status)), "\r\n", true, new string(' ', 8)) + Utils.p;

            this.WriteLog(strDone);

            // Interlocked.Decrement returns the new value, so exactly one callback sees zero and
            // is the only one to log completion, clear TraceRunning and enable saving.
            if (Interlocked.Decrement(ref _traceCount) == 0) 
            {
                WriteLog(_resourceManager.GetString("_traceComplete", _currentCulture));
                Utils_WPF.Invoke(Dispatcher, () =>
                    {
                        TraceRunning = false;
                        saveLogBtn.IsEnabled = true;
                    });
            }
        }

        public void WriteLogSeparator()
        {
            Utils_WPF.Invoke(Dispatcher, () =>
            {
                logTxt.AppendText(Utils.p);
                logTxt.ScrollToEnd();
            });
        }

        /// <summary>
        /// Every change to the log runs inside the dispatcher call, which is why DoTrace's worker
        /// task and the trace callbacks can call WriteLog.
        /// </summary>
        public void WriteLog(string message, LogLayer layer = LogLayer.User, string data = null)
        {
            Utils_WPF.Invoke(Dispatcher, () =>
            {
                //Вычисляем количество добавляемых строк
                //Нужно для прогнозирования высоты логов
                int addedHeight = Utils.SplitEx(message, "\r\n").Count * 15;

                // Each line is counted as 15 px. Auto-sizing is turned off once the log would pass
                // 300 px in height or is wider than 500 px, and it is never turned back on here.
                // For example, 3 lines at a height of 260 give 305, so sizing becomes Manual.
                if (SizeToContent != SizeToContent.Manual && (logTxt.ActualHeight + addedHeight > 300 || logTxt.ActualWidth > 500 ))
                {
                    this.SizeToContent = SizeToContent.Manual;
                }

                string rtbStr = new TextRange(logTxt.Document.ContentStart, logTxt.Document.ContentEnd).Text;
                // Past 100000 characters the whole document is cleared before the new entry is
                // added, so the log restarts instead of being trimmed.
                if (rtbStr.Length > 100000)
                {
                    logTxt.Document.Blocks.Clear();
                }

                // Entries ranked below User are not written, although the sizing and clearing
                // steps above still run.
                if (layer >= LogLayer.User)
                {
                    string text = Utils.Frm("    {0}. {1}", DateTime.Now.ToString("HH:mm:ss"), message);
                    logTxt.AppendText(Utils.p + text + Utils.p);
                }

                if (layer >= LogLayer.SettingsForm_Extended)
                {
                    ExtendedExpander.IsExpanded = true;
                }

                logTxt.ScrollToEnd();
            });
        }

        private void logTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped until the constructor has set _resourceManager, because the localized
            // pattern comes from it.
            if (_resourceManager != null)
            {
                // Matches the hop lines that Tracert_Done writes when the status is TimedOut.
                // Those matches are painted red and bold.
                string pattFormat = "IP: (?<ip>.*?), TripTime: (?<date>.*?), Status: TimedOut";
                string strPattern = _resourceManager.GetString("_traceLogPattern", _currentCulture);

                Regex regexFormat = new Regex(pattFormat, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                Regex regex = new Regex(strPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);

                // Walks the document one context position at a time and searches only text runs.
                for (TextPointer pointer = logTxt.Document.ContentStart; pointer != null && pointer.CompareTo(logTxt.Document.ContentEnd) < 0; pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
                {
                    if (pointer.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                    {
                        Match match = regexFormat.Match(pointer.GetTextInRun(LogicalDirection.Forward));
                        if (match.Success)
                        {
                            // Within a single run each character is one symbol, so the match's
                            // character offsets map directly to TextPointer offsets.
                            var textRange = new TextRange(pointer.GetPositionAtOffset(match.Index, LogicalDirection.Forward), pointer.GetPositionAtOffset(match.Index + match.Length, LogicalDirection.Backward));
                            textRange.ApplyPropertyValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.Red));
                            textRange.ApplyPropertyValue(TextBlock.FontWeightProperty, FontWeights.Bold);                            
                            // Moving the pointer to the end of the match makes the localized
                            // pattern below search only the text after it.
                            pointer = textRange.End;
                        }

                        Match match1 = regex.Match(pointer.GetTextInRun(LogicalDirection.Forward));
                        if (match1.Success)
                        {
                            var textRange = new TextRange(pointer.GetPositionAtOffset(match1.Index, LogicalDirection.Forward), pointer.GetPositionAtOffset(match1.Index + match1.Length, LogicalDirection.Backward));
                            textRange.ApplyPropertyValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.Blue));
                            textRange.ApplyPropertyValue(TextBlock.FontWeightProperty, FontWeights.Regular);
                            pointer = textRange.End;
                        }
                    }
                }
            }
        }

        private void saveLogBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                // The default name stamps the current time as day, month, two-digit year, then
                // hours, minutes and seconds.
                string name = string.Format("KF_trace_{0}.txt", DateTime.Now.ToString("ddMMyy_HHmmss"));

                dlg.FileName = name;
                bool? userClickedOK = dlg.ShowDialog();

                if (userClickedOK.Value)
                {
                    TextRange range = new TextRange(logTxt.Document.ContentStart, logTxt.Document.ContentEnd);
                    string text = range.Text.Trim();

                    // Overwrites any existing file with the log's trimmed plain text in UTF-8. The
                    // colouring is not saved.
                    using (var writer = new System.IO.StreamWriter(dlg.FileName, false, Encoding.UTF8))
                    {
                        writer.Write(text);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message, LogLayer.Critical);
            }
        }

        private void restartBestConnBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closes like Apply but with Restart set, and skips Apply's check that a server is
            // ticked.
            this.Restart = true;
            this.DialogResult = true;
            this.Close();
        }

        private void CaptionButtons_ButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != null)
            {
                var button = e.OriginalSource as Button;

                // Only the minimize and close commands are handled and marked Handled; other
                // caption buttons pass through. Closing here sets no DialogResult.
                if (button.Command == Microsoft.Windows.Shell.SystemCommands.MinimizeWindowCommand)
                {
                    e.Handled = true;
                    this.WindowState = WindowState.Minimized;
                }
                else
                    if (button.Command == Microsoft.Windows.Shell.SystemCommands.CloseWindowCommand)
                    {
                        e.Handled = true;
                        this.Close();
                    }
            }
        }

        private void minimizeToTrayChk_Click(object sender, RoutedEventArgs e)
        {
            _settings.MinimizeToTray = minimizeToTrayChk.IsChecked.Value;
        }

        private void langCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CultureInfo ci = new CultureInfo((string)langCombo.SelectedValue);

            QuikLauncher.Localization.CultureManager.UICulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;

            // Later resource lookups in this window use _currentCulture, and the name is stored in
            // the working settings so that Apply keeps it.
            _currentCulture = ci;
            _settings.Culture = ci.Name;
            
            // After the culture switch, the stored prefixes are applied again as checkbox labels
            // and tags.
            TagControls(_m1Pref, _b7Pref);
        }
    }
}
