/*
 * Pairs a route with its average ping and error count and formats them as one line of text.
 */
using QuikLauncher.QuikLauncherService;

namespace QuikLauncher
{
    /// <summary>
    /// The ping figures of one route.
    /// </summary>
    public class IPPerformanceInfo
    {
        public IP IP { get; set; }
        public double AveragePing { get; set; }
        public int ErrorsCount { get; set; }

        public override string ToString()
        {
            // Ping shows one decimal at most, so 12.46 gives 12.5 and 12.0 gives 12.
            return Utils.Frm("{0} {1}, ping {2} ms, errors {3}", IP == null ? string.Empty : IP.ServerName, IP, AveragePing.ToString("0.#"), ErrorsCount);
        }
    }
}
