// Stand-in for the trading terminal (info.exe), which can't be had here: it prints the route in the
// [Trade] section of info.ini in its folder, the config the launcher writes, and runs until it is
// closed.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace TerminalStub
{
    public static class Program
    {
        public static void Main()
        {
            var ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "info.ini");
            var lines = File.Exists(ini) ? File.ReadAllLines(ini) : new string[0];
            var route = lines.SkipWhile(l => !l.Trim().Equals("[Trade]", StringComparison.OrdinalIgnoreCase)).Skip(1)
                .TakeWhile(l => !l.Trim().StartsWith("["));
            Console.WriteLine("Terminal stand-in started; route: " + string.Join(", ", route));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
