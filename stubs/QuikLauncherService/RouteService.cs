// Stand-in for the broker's route service (QuikLauncherService), which can't be had here. It answers
// the launcher's WCF client over HTTP: SOAP 1.2 with WS-Addressing, MTOM-wrapped. GetIPData serves
// the routes of a plain data file; LogEvent is recorded on the console and in a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using QuikLauncher.QuikLauncherService;

namespace QuikLauncherServiceStub
{
    public class RouteService : IDisposable
    {
        private const string _soap = "http://www.w3.org/2003/05/soap-envelope";
        private const string _addressing = "http://www.w3.org/2005/08/addressing";
        private const string _contract = "http://tempuri.org/";
        private const string _actionPrefix = "http://tempuri.org/IQuikLauncherService/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _routesFile;
        private readonly string _eventsFile;
        private readonly object _eventsLock = new object();

        /// <summary>
        /// Listens on address (its folder part, so any path below it answers); serves routesFile and
        /// appends each LogEvent to eventsFile.
        /// </summary>
        public RouteService(string address, string routesFile, string eventsFile)
        {
            var uri = new Uri(address);
            _listener.Prefixes.Add(uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.Substring(0, uri.AbsolutePath.LastIndexOf('/') + 1));
            _routesFile = routesFile;
            _eventsFile = eventsFile;
        }

        public void Start()
        {
            _listener.Start();
            Task.Factory.StartNew(Listen, TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Factory.StartNew(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var request = new XmlDocument();
                request.LoadXml(ExtractEnvelope(body));
                var names = new XmlNamespaceManager(request.NameTable);
                names.AddNamespace("s", _soap);
                names.AddNamespace("a", _addressing);
                names.AddNamespace("c", _contract);

                var action = request.SelectSingleNode("/s:Envelope/s:Header/a:Action", names).InnerText.Trim();
                var messageId = request.SelectSingleNode("/s:Envelope/s:Header/a:MessageID", names);
                string result;
                if (action == _actionPrefix + "GetIPData")
                {
                    result = Serialize(ReadRoutes());
                }
                else if (action == _actionPrefix + "LogEvent")
                {
                    var call = request.SelectSingleNode("/s:Envelope/s:Body/c:LogEvent", names);
                    Record(new[] { "layer", "message", "parameters", "data" }.Select(n => Text(call, n, names)).ToArray());
                    result = string.Empty;
                }
                else
                {
                    throw new InvalidOperationException("Unknown action " + action);
                }

                var operation = action.Substring(_actionPrefix.Length);
                var envelope = string.Format(
                    "<s:Envelope xmlns:s=\"{0}\" xmlns:a=\"{1}\"><s:Header><a:Action s:mustUnderstand=\"1\">{2}{3}Response</a:Action>{4}</s:Header>" +
                    "<s:Body><{3}Response xmlns=\"{5}\">{6}</{3}Response></s:Body></s:Envelope>",
                    _soap, _addressing, _actionPrefix, operation,
                    messageId == null ? string.Empty : "<a:RelatesTo>" + messageId.InnerText + "</a:RelatesTo>",
                    _contract, result);
                Reply(context, envelope);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Request failed: " + ex.Message);
                // A failed request gets a bare status 500 with no SOAP fault body, unlike a WCF
                // service, which answers a failed call with a SOAP fault.
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        /// <summary>
        /// The SOAP envelope out of a request, whatever MIME parts or headers wrap it.
        /// </summary>
        private static string ExtractEnvelope(string body)
        {
            var start = body.LastIndexOf('<', body.IndexOf("Envelope", StringComparison.Ordinal));
            var end = body.LastIndexOf("Envelope>", StringComparison.Ordinal) + "Envelope>".Length;
            return body.Substring(start, end - start);
        }

        private static string Text(XmlNode call, string name, XmlNamespaceManager names)
        {
            var node = call.SelectSingleNode("c:" + name, names);
            var nil = node == null ? null : node.Attributes["nil", "http://www.w3.org/2001/XMLSchema-instance"];
            return node == null || (nil != null && nil.Value == "true") ? null : node.InnerText;
        }

        private IPDataSet ReadRoutes()
        {
            var routes = new List<IP>();
            foreach (var line in File.ReadAllLines(_routesFile).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var f = line.Split(';').Select(s => s.Trim()).ToArray();
                routes.Add(new IP
                {
                    ServerPrefix = f[0],
                    ServerName = f[1],
                    IPName = f[2],
                    Port = int.Parse(f[3], CultureInfo.InvariantCulture),
                    AuthName = f[4],
                    Latency = int.Parse(f[5], CultureInfo.InvariantCulture),
                    Number = int.Parse(f[6], CultureInfo.InvariantCulture),
                    IsActive = bool.Parse(f[7]),
                });
            }
            return new IPDataSet { IPList = routes };
        }

        private static string Serialize(IPDataSet data)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new DataContractSerializer(typeof(IPDataSet), "GetIPDataResult", _contract).WriteObject(writer, data);
            }
            return text.ToString();
        }

        private void Record(string[] fields)
        {
            var line = DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + "\t" + string.Join("\t", fields.Select(f => f ?? "(null)"));
            Console.WriteLine("LogEvent " + line);
            lock (_eventsLock)
            {
                File.AppendAllText(_eventsFile, line.Replace("\r", "\\r").Replace("\n", "\\n") + Environment.NewLine);
            }
        }

        /// <summary>
        /// Sends the envelope as a multipart/related MTOM message.
        /// </summary>
        private static void Reply(HttpListenerContext context, string envelope)
        {
            var boundary = "uuid:" + Guid.NewGuid();
            var message = "--" + boundary + "\r\n" +
                "Content-ID: <root@stub>\r\n" +
                "Content-Transfer-Encoding: 8bit\r\n" +
                "Content-Type: application/xop+xml;charset=utf-8;type=\"application/soap+xml\"\r\n\r\n" +
                envelope + "\r\n--" + boundary + "--\r\n";
            var bytes = Encoding.UTF8.GetBytes(message);
            context.Response.ContentType = "multipart/related; type=\"application/xop+xml\"; boundary=\"" + boundary +
                "\"; start=\"<root@stub>\"; start-info=\"application/soap+xml\"";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
