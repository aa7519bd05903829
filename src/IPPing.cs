using System;
using System.Net.NetworkInformation;
using System.Threading;

namespace QuikLauncher
{
    /// <summary>
    /// One ping of a route's address.
    /// </summary>
    public static class IPPing
    {
        private const int _timeout = 1000;

        /// <summary>
        /// The round trip in ms; -1 when no reply came, -2 when the ping itself failed, such as
        /// for a malformed address. With throwOnCancel set, a cancelled token throws
        /// OperationCanceledException; otherwise it gives -1.
        /// </summary>
        public static long PingIP(string ip, CancellationToken token, bool throwOnCancel = false)
        {
            if (token.IsCancellationRequested)
            {
                if (throwOnCancel)
                    token.ThrowIfCancellationRequested();
                return -1;
            }

            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(ip, _timeout);
                    return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
                }
            }
            catch (Exception)
            {
                return -2;
            }
        }
    }
}
