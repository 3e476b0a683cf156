// Stands in for the outside systems' servers as a whole: one HttpListener on one port that hands
// each request to the system owning its path (/ams/, /agv/, /wms/, /mes/, /erp/, /api/modbus/),
// records every request, and serves that record at GET /peers/received?path=... (POSTs under
// /peers/ fill the systems' state from outside).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Peers
{
    /// <summary>One request as a peer received it; the query values are decoded.</summary>
    public class PeerRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public Dictionary<string, string> Query { get; set; }
        public string Body { get; set; }
        [JsonIgnore]
        public string Cookie { get; set; }

        /// <summary>The last path segment in lower case: the call's name.</summary>
        public string Name
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1).ToLowerInvariant(); }
        }

        public string Arg(string name)
        {
            string value;
            return Query.TryGetValue(name, out value) ? value : null;
        }
    }

    /// <summary>A peer's answer (a peer returns null for a path it does not serve: 404).</summary>
    public class PeerReply
    {
        public string Body;
        public string SetCookie;

        public static PeerReply Json(object value)
        {
            return new PeerReply { Body = JsonConvert.SerializeObject(value) };
        }

        /// <summary>The JSON text sent as a JSON string, as the WMS does for some calls.</summary>
        public static PeerReply QuotedJson(object value)
        {
            return new PeerReply { Body = JsonConvert.SerializeObject(JsonConvert.SerializeObject(value)) };
        }
    }

    public class PeerServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:8803/";
        private readonly HttpListener listener = new HttpListener();
        private readonly List<PeerRequest> received = new List<PeerRequest>();
        private readonly Dictionary<string, Func<PeerRequest, PeerReply>> systems;

        public Ams Ams { get; } = new Ams();
        public Agv Agv { get; } = new Agv();
        public Wms Wms { get; } = new Wms();
        public Mes Mes { get; } = new Mes();
        public Erp Erp { get; } = new Erp();
        public Modbus Modbus { get; } = new Modbus();
        public bool Verbose { get; set; }

        private PeerServer()
        {
            systems = new Dictionary<string, Func<PeerRequest, PeerReply>>(StringComparer.OrdinalIgnoreCase)
            {
                { "/ams/", Ams.Handle }, { "/agv/", Agv.Handle }, { "/wms/", Wms.Handle },
                { "/mes/", Mes.Handle }, { "/erp/", Erp.Handle }, { "/api/modbus/", Modbus.Handle }
            };
        }

        public static PeerServer Start(string prefix = DefaultPrefix)
        {
            var server = new PeerServer();
            server.listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            server.listener.Start();
            new Thread(server.Listen) { IsBackground = true, Name = "Peers" }.Start();
            return server;
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            var server = Start(prefix);
            server.Verbose = true;
            Console.WriteLine("Peers listening on " + prefix + " (Ctrl+C stops)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>The requests received on this path (case-insensitive), oldest first.</summary>
        public List<PeerRequest> Received(string path)
        {
            lock (received)
                return received.Where(r => path == null || string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Forgets every request and every system's state.</summary>
        public void Reset()
        {
            lock (received)
                received.Clear();
            Ams.Reset(); Agv.Reset(); Wms.Reset(); Mes.Reset(); Erp.Reset(); Modbus.Reset();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var request = Read(context.Request);
                PeerReply reply;
                if (request.Path.StartsWith("/peers/", StringComparison.OrdinalIgnoreCase))
                    reply = Own(request);
                else
                {
                    lock (received)
                        received.Add(request);
                    var system = systems.FirstOrDefault(s => request.Path.StartsWith(s.Key, StringComparison.OrdinalIgnoreCase)).Value;
                    reply = system == null ? null : system(request);
                }
                if (Verbose)
                    Console.WriteLine(request.Method + " " + request.Path + " " + JsonConvert.SerializeObject(request.Query) + " " + request.Body + " -> " + (reply == null ? "404" : reply.Body));
                if (reply == null)
                    response.StatusCode = 404;
                if (reply != null && reply.SetCookie != null)
                    response.Headers.Add("Set-Cookie", reply.SetCookie);
                byte[] body = Encoding.UTF8.GetBytes(reply == null ? "" : reply.Body);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Peers: " + ex.Message);
                try { response.StatusCode = 400; } catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// What a try outside the process reads or sets: GET /peers/received?path=..., and POSTs
        /// that fill the state the systems answer from (the same as the in-process calls).
        /// </summary>
        private PeerReply Own(PeerRequest request)
        {
            if (request.Path.Equals("/peers/received", StringComparison.OrdinalIgnoreCase))
                return PeerReply.Json(Received(request.Arg("path")));
            var body = request.Method == "POST" ? JObject.Parse(request.Body) : null;
            switch (request.Method == "POST" ? request.Path.ToLowerInvariant() : "")
            {
                case "/peers/mes/machine": Mes.AddMachine(body); break;
                case "/peers/mes/timecuo": Mes.AddTimeStamp(body); break;
                case "/peers/mes/timecuo1": Mes.AddTimeStamp(body, true); break;
                case "/peers/wms/slot": Wms.SetSlot((string)body["StockArea"], (string)body["LocationCode"], (string)body["UseState"], (int)body["PlcCode"]); break;
                case "/peers/wms/route": Wms.Route((string)body["location"], (string)body["newLocation"]); break;
                case "/peers/agv/order": Agv.Add((string)body["No"], (string)body["From"], (string)body["To"]); break;
                case "/peers/modbus/offline": Modbus.Offline((string)body["host"], (bool?)body["offline"] ?? true); break;
                case "/peers/reset": Reset(); break;
                default: return null;
            }
            return PeerReply.Json(new { success = true });
        }

        private static PeerRequest Read(HttpListenerRequest request)
        {
            string raw = request.RawUrl ?? "/";
            int mark = raw.IndexOf('?');
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (mark >= 0)
                foreach (var pair in raw.Substring(mark + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    string name = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                    query[name] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            return new PeerRequest
            {
                Method = request.HttpMethod,
                Path = Uri.UnescapeDataString(mark >= 0 ? raw.Substring(0, mark) : raw),
                Query = query,
                Body = body,
                Cookie = request.Headers["Cookie"]
            };
        }
    }
}
