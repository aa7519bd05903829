/*
 * Checks the launcher's network helpers against loopback: the three kinds of answer IPPing.PingIP
 * gives, and a TraceRoute run that must signal completion and carry its hop list. Parallel test
 * runs are turned off for the whole assembly.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using QuikLauncher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuikLauncher.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void PingIP_AnswersWithTimeFailureOrCancellation()
        {
            Assert.True(IPPing.PingIP("127.0.0.1", CancellationToken.None) >= 0);
            // A malformed address yields -2 rather than an exception.
            Assert.Equal(-2, IPPing.PingIP("300.1.2.x", CancellationToken.None));

            var cancelled = new CancellationToken(true);
            // With the third argument true, a cancelled token throws; without it, the same token
            // yields -1.
            Assert.Throws<OperationCanceledException>(() => IPPing.PingIP("127.0.0.1", cancelled, true));
            Assert.Equal(-1, IPPing.PingIP("127.0.0.1", cancelled));
        }

        [Fact]
        public void TraceToLoopback_RaisesDoneWithItsNodes()
        {
            var trace = new TraceRoute();
            var done = new ManualResetEventSlim();
            object sender = null;
            trace.tracert.Done += (s, e) => { sender = s; done.Set(); };

            trace.StartTrace("127.0.0.1", "Loop");

            // A trace that never raises Done fails here after 30 seconds instead of blocking the
            // run.
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            Assert.Same(trace.tracert, sender);
            Assert.Equal("Loop", trace.tracert.ServerName);
            // The last hop of a trace to loopback is the target itself, answered successfully.
            var last = trace.tracert.Nodes.Last();
            Assert.Equal(IPStatus.Success, last.Status);
            Assert.Equal("127.0.0.1", last.Address);
        }
    }
}
