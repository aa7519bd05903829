/*
 * Loads the launcher's localisation resources in each supported culture and checks that every
 * listed format string accepts the number of arguments its callers pass. It then checks that a
 * formatted trace header is matched by that same culture's parse pattern.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace QuikLauncher.Tests
{
    public class ResourceTests
    {
        private readonly ResourceManager _resources = new ResourceManager("QuikLauncher.Resources.Localization", typeof(QuikWorker).Assembly);

        [Theory]
        [InlineData("en-US")]
        [InlineData("ru-RU")]
        public void FormatStrings_TakeTheirCallersArguments(string culture)
        {
            var ci = new CultureInfo(culture);
            // Each pair is a resource key and the number of arguments passed with it.
            var argumentCounts = new[]
            {
                Tuple.Create("_traceLog", 5), Tuple.Create("_traceInfo", 5), Tuple.Create("_routIsUnstable", 2),
                Tuple.Create("_routIsUnstableServ", 2), Tuple.Create("_routIsNotAvailable", 2), Tuple.Create("_routIsNotAvailableServ", 2),
                Tuple.Create("_connectionTrouble", 2), Tuple.Create("_connProblemChck", 2), Tuple.Create("_fileAccessFail", 2),
                Tuple.Create("_routUpdFail", 1), Tuple.Create("_connectUsed", 1), Tuple.Create("_routeSelect", 1),
                Tuple.Create("_errNonCritQuik", 1), Tuple.Create("_unableToSendReport", 1), Tuple.Create("_unableToStartQuik", 1),
                Tuple.Create("_unableToStartQuikPath", 1), Tuple.Create("_unhandledErrMsg", 1),
            };
            foreach (var key in argumentCounts)
            {
                var args = new object[key.Item2];
                for (var i = 0; i < args.Length; i++)
                    args[i] = "<" + i + ">";
                var text = Utils.Frm(_resources.GetString(key.Item1, ci), args);
                // Each argument is its own index in angle brackets, so the last one must show up;
                // for example, _traceLog with five arguments must contain <4>.
                Assert.Contains("<" + (key.Item2 - 1) + ">", text);
            }

            // Formats a header from sample values and the culture's short seconds unit, then
            // requires _traceLogPattern of the same culture to match it, which keeps the two
            // translations in step.
            var header = Utils.Frm(_resources.GetString("_traceLog", ci), "M1", "127.0.0.1", 3, "0.100", _resources.GetString("_secondsShrt", ci));
            Assert.Matches(new Regex(_resources.GetString("_traceLogPattern", ci), RegexOptions.IgnoreCase), header);
        }
    }
}
