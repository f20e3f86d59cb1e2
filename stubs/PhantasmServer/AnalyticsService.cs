// Stand-in for Phantasm's event service (the analytics endpoint the game's Phantasm client sends to; not its
// code): a small HTTP server on 127.0.0.1 that takes each event as Phantasm sends it (GET BASE/APP?PAYLOAD,
// the payload the event's JSON in url-safe base64) and keeps it in memory. A test starts it; its Url goes into
// the PHANTASM_URL setting.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace PhantasmServer
{
    public class AnalyticsService : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();

        /// <summary>The events' base address, "http://127.0.0.1:port/a".</summary>
        public string Url { get; private set; }

        /// <summary>The events received, in order, each with the app it came for ("app").</summary>
        public readonly List<JsonObject> Events = new List<JsonObject>();

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port).</summary>
        public AnalyticsService(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/a";
            m_Listener.Prefixes.Add(Url + "/");
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "PhantasmServer" }.Start();
        }

        /// <summary>The names of the events received so far.</summary>
        public List<string> Names()
        {
            lock (Events) return Events.ConvertAll(e => (string)e["name"]);
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_Listener.GetContext(); }
                catch (Exception) { return; }
                var request = context.Request;
                var response = context.Response;
                response.StatusCode = 400;
                try
                {
                    var payload = request.Url.Query.TrimStart('?');
                    var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload.Replace('-', '+').Replace('_', '/')));
                    var evt = JsonNode.Parse(json) as JsonObject;
                    if (request.HttpMethod == "GET" && evt != null && evt["name"] != null)
                    {
                        evt["app"] = request.Url.AbsolutePath.TrimEnd('/').Substring(request.Url.AbsolutePath.TrimEnd('/').LastIndexOf('/') + 1);
                        lock (Events) Events.Add(evt);
                        response.StatusCode = 200;
                    }
                }
                catch (Exception) { }
                response.Close();
            }
        }
    }
}
