// Stand-in for the error-tracking service (a Sentry server, which the game's Sentry client reports to; not its
// code): a small HTTP server on 127.0.0.1 with one project, that takes the events posted to the project's store
// endpoint (POST /api/1/store/, X-Sentry-Auth naming the project's key) and keeps them in memory. A test starts
// it; its Dsn goes into the SENTRY_DSN setting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;

namespace SentryServer
{
    public class ErrorTrackingService : LocalHttpServer
    {
        readonly string m_Key;

        /// <summary>The project's DSN, "http://KEY@127.0.0.1:port/1".</summary>
        public string Dsn { get; private set; }

        /// <summary>The events received, in order.</summary>
        public readonly List<JsonObject> Events = new List<JsonObject>();

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port); events must carry the key.</summary>
        public ErrorTrackingService(int port, string key)
        {
            m_Key = key;
            Dsn = Listen(port, "", "SentryServer").Replace("http://", "http://" + key + "@") + "/1";
        }

        protected override void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var auth = request.Headers["X-Sentry-Auth"] ?? "";
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath.Trim('/') != "api/1/store")
                response.StatusCode = 404;
            else if (!auth.StartsWith("Sentry ") || !auth.Contains("sentry_key=" + m_Key))
                response.StatusCode = 403;
            else
            {
                JsonObject evt = null;
                try { evt = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()) as JsonObject; }
                catch (Exception) { }
                response.StatusCode = evt == null || evt["event_id"] == null ? 400 : 200;
                if (response.StatusCode == 200)
                    lock (Events) Events.Add(evt);
            }
            response.Close();
        }
    }
}
