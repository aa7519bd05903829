// Stand-in for the broker's route service: starts RouteService on the address given on the command
// line, serving routes.txt beside this program and recording LogEvent calls in events.log there.
using System;
using System.IO;
using System.Threading;

namespace QuikLauncherServiceStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "http://127.0.0.1:8000/QuikLauncherService/QuikLauncherService.svc";
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            using (var service = new RouteService(address, Path.Combine(baseDir, "routes.txt"), Path.Combine(baseDir, "events.log")))
            {
                service.Start();
                Console.WriteLine("Route service stand-in listening on " + address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
