// Stand-in for Phantasm's event service (the analytics endpoint the game's Phantasm client sends to; not its
// code): a small HTTP server on 127.0.0.1 that takes each event as Phantasm sends it (GET BASE/APP?PAYLOAD,
// the payload the event's JSON in url-safe base64) and keeps it in memory. A test starts it; its Url goes into
// the PHANTASM_URL setting.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace PhantasmServer
{
    public class AnalyticsService : LocalHttpServer
    {
        /// <summary>The events' base address, "http://127.0.0.1:port/a".</summary>
        public string Url { get; private set; }

        /// <summary>The events received, in order, each with the app it came for ("app").</summary>
        public readonly List<JsonObject> Events = new List<JsonObject>();

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port).</summary>
        public AnalyticsService(int port)
        {
            Url = Listen(port, "/a", "PhantasmServer");
        }

        /// <summary>The names of the events received so far.</summary>
        public List<string> Names()
        {
            lock (Events) return Events.ConvertAll(e => (string)e["name"]);
        }

        protected override void Answer(HttpListenerContext context)
        {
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
