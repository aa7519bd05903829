using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace QuikLauncher
{
    /// <summary>
    /// Starts a trace of a route in the background; tracert holds its result.
    /// </summary>
    public class TraceRoute
    {
        public Tracert tracert = new Tracert();

        public void StartTrace(string hostNameOrAddress, string serverName)
        {
            tracert.ServerName = serverName;
            tracert.HostNameOrAddress = hostNameOrAddress;
            Task.Factory.StartNew(tracert.Trace);
        }
    }

    /// <summary>
    /// The hops to a host, found by pings with a rising time to live.
    /// </summary>
    public class Tracert
    {
        #region Fields

        private const int _maxHops = 30;
        private const int _timeout = 1000;
        private readonly List<TracertNode> _nodes = new List<TracertNode>();

        #endregion

        public string ServerName { get; set; }
        public string HostNameOrAddress { get; set; }

        /// <summary>
        /// The hops in order, the target last when it answered.
        /// </summary>
        public IEnumerable<TracertNode> Nodes
        {
            get { return _nodes; }
        }

        /// <summary>
        /// Raised with the Tracert as sender when the target answers or the hops run out.
        /// </summary>
        public event EventHandler Done;

        internal void Trace()
        {
            try
            {
                using (var ping = new Ping())
                {
                    for (var ttl = 1; ttl <= _maxHops; ttl++)
                    {
                        // Timed by hand: a reply from a hop on the way carries no round trip time.
                        var watch = Stopwatch.StartNew();
                        var reply = ping.Send(HostNameOrAddress, _timeout, new byte[32], new PingOptions(ttl, true));
                        _nodes.Add(new TracertNode(reply.Address == null ? null : reply.Address.ToString(), watch.ElapsedMilliseconds, reply.Status));
                        if (reply.Status == IPStatus.Success)
                            break;
                    }
                }
            }
            catch (Exception)
            {
                _nodes.Add(new TracertNode(HostNameOrAddress, 0, IPStatus.Unknown));
            }
            finally
            {
                if (Done != null)
                    Done(this, EventArgs.Empty);
            }
        }
    }

    public class TracertNode
    {
        public TracertNode(string address, long roundTripTime, IPStatus status)
        {
            Address = address;
            RoundTripTime = roundTripTime;
            Status = status;
        }

        public string Address { get; private set; }
        public long RoundTripTime { get; private set; }
        public IPStatus Status { get; private set; }
    }
}
