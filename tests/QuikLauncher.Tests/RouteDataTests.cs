/*
 * Exercises the route data types. IPDataSet filters its list by IsActive and groups routes by
 * server prefix. IP renders the configuration string that the main window parses back. Routes
 * compare equal on address and port alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuikLauncher.QuikLauncherService;
using Xunit;

namespace QuikLauncher.Tests
{
    public class RouteDataTests
    {
        /// <summary>
        /// ServerName is the prefix plus the address, so names differ between routes while the
        /// prefix groups them; the port defaults to 15100.
        /// </summary>
        private static IP Route(string address, string prefix, bool active, int port = 15100)
        {
            return new IP { IPName = address, Port = port, AuthName = "auth", ServerPrefix = prefix, ServerName = prefix + " " + address, IsActive = active };
        }

        /// <summary>
        /// Three routes share prefix M1, one of them inactive, and one sits under B7, enough to
        /// tell active filtering apart from prefix grouping.
        /// </summary>
        private readonly IPDataSet _data = new IPDataSet
        {
            IPList = new List<IP>
            {
                Route("127.0.0.1", "M1", true),
                Route("127.0.0.2", "M1", false),
                Route("127.0.0.3", "M1", true),
                Route("127.0.0.4", "B7", true),
            }
        };

        [Fact]
        public void ActiveIPList_HoldsActiveRoutes_AndIsEmptyWithoutList()
        {
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3", "127.0.0.4" }, _data.ActiveIPList.Select(ip => ip.IPName));
            Assert.Empty(new IPDataSet().ActiveIPList);
        }

        [Fact]
        public void GetServerConnectionsSameServer_GivesActiveRoutesOfTheAddressServer()
        {
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3" }, _data.GetServerConnectionsSameServer("127.0.0.2").Select(ip => ip.IPName));
            // An unknown address, or a set with no list at all, gives an empty sequence, not null.
            Assert.Empty(_data.GetServerConnectionsSameServer("127.0.0.9"));
            Assert.Empty(new IPDataSet().GetServerConnectionsSameServer("127.0.0.1"));
        }

        [Fact]
        public void IPCfgString_MatchesTheMainWindowPattern()
        {
            // MainWindow._ipcfgPattern.
            var match = Regex.Match(Route("127.0.0.4", "B7", true).IPCfgString, @"(?<prefix>.*?) \[(?<address>.*?):(?<port>.*?):(?<name>.*?)\]");

            Assert.True(match.Success);
            Assert.Equal("B7 127.0.0.4", match.Groups["prefix"].Value);
            Assert.Equal("127.0.0.4", match.Groups["address"].Value);
            Assert.Equal("15100", match.Groups["port"].Value);
            Assert.Equal("auth", match.Groups["name"].Value);
        }

        [Fact]
        public void Routes_AreEqualByAddressAndPort()
        {
            // Prefix and IsActive take no part, and the hash codes agree too, so such routes
            // collapse into one in hash sets and dictionary keys.
            Assert.Equal(Route("127.0.0.1", "M1", true), Route("127.0.0.1", "B7", false));
            Assert.Equal(Route("127.0.0.1", "M1", true).GetHashCode(), Route("127.0.0.1", "B7", false).GetHashCode());
            Assert.NotEqual(Route("127.0.0.1", "M1", true), Route("127.0.0.1", "M1", true, 15101));
            Assert.NotEqual(Route("127.0.0.1", "M1", true), Route("127.0.0.2", "M1", true));
        }
    }
}
