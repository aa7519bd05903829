/*
 * Runs the route service at the test config's address as a fixture shared by every class in the
 * "Launcher" collection. The service reads routes from routes.txt beside the tests and appends the
 * events it receives to a temporary file. The worker singleton talks to that service. Its settings
 * must carry the data file's routes, and a message it sends must land in the events file as
 * tab-separated fields.
 */
using System;
using System.IO;
using System.Linq;
using QuikLauncher.Singleton;
using QuikLauncherServiceStub;
using Xunit;

namespace QuikLauncher.Tests
{
    /// <summary>
    /// Starts the stand-in route service at the address the tests' config gives the launcher.
    /// </summary>
    public sealed class RouteServiceFixture : IDisposable
    {
        /// <summary>
        /// A new temporary file for each fixture, removed in Dispose after the service is shut
        /// down.
        /// </summary>
        public readonly string EventsFile = Path.GetTempFileName();
        private RouteService _service;

        public RouteServiceFixture()
        {
            StartService();
        }

        /// <summary>
        /// Public so a test can stop and restart the service mid-run; each call builds a new
        /// RouteService, because StopService disposes the old one.
        /// </summary>
        public void StartService()
        {
            _service = new RouteService(System.Configuration.ConfigurationManager.AppSettings["QuikLauncherServiceAddress"],
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "routes.txt"), EventsFile);
            _service.Start();
        }

        public void StopService()
        {
            _service.Dispose();
        }

        public void Dispose()
        {
            StopService();
            File.Delete(EventsFile);
        }
    }

    /// <summary>
    /// The tests of the launcher's worker, which run with the route service up.
    /// </summary>
    [CollectionDefinition("Launcher")]
    public class LauncherCollection : ICollectionFixture<RouteServiceFixture>
    {
    }

    [Collection("Launcher")]
    public class ServiceTests
    {
        private readonly RouteServiceFixture _fixture;

        public ServiceTests(RouteServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartUp_FetchesTheRoutesOfTheDataFile()
        {
            // One worker is shared with WorkerTests, which changes its settings; sharing the
            // collection keeps those tests from running alongside these.
            var worker = Singleton<QuikWorker>.Instance;

            var routes = worker.Settings.IPData.IPList;
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4", "127.0.0.5" }, routes.Select(ip => ip.IPName));
            Assert.Equal(new[] { "M1", "M1", "B7", "B7", "reserv" }, routes.Select(ip => ip.ServerPrefix));
            // Five routes with four active: one route in the data file is inactive.
            Assert.Equal(4, worker.Settings.IPData.ActiveIPList.Count);
            Assert.Equal("M1 backup [127.0.0.2:15100:M1backup]", routes[1].IPCfgString);
            // The latency is taken from the data file as served, not measured.
            Assert.Equal(20, routes[1].Latency);
        }

        [Fact]
        public void WriteMessageToService_ArrivesWithItsFields()
        {
            Singleton<QuikWorker>.Instance.WriteMessageToService("warn", "Route unstable", "quikIP: 127.0.0.1", "details");

            // The service writes one line per event; the first field is skipped, and the four
            // message fields must follow in the order sent.
            var fields = File.ReadAllLines(_fixture.EventsFile).Last().Split('\t');
            Assert.Equal(new[] { "warn", "Route unstable", "quikIP: 127.0.0.1", "details" }, fields.Skip(1));
        }
    }
}
