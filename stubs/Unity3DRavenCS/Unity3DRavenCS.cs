// Stand-in for Unity3DRavenCS, a Sentry error-report client: each report goes out as a Sentry event (JSON,
// POSTed over HTTP to the store endpoint of the DSN's project, with the DSN's key in X-Sentry-Auth), in the
// background; a DSN that doesn't read as one (a placeholder) sends nothing.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using UnityEngine;

namespace Unity3DRavenCS
{
    public class Unity3DRavenCS
    {
        static readonly HttpClient s_Http = new HttpClient();
        static Unity3DRavenCS s_Instance;

        public static Unity3DRavenCS instance { get { return s_Instance; } }

        public static void NewInstance(string dsnUri) { s_Instance = new Unity3DRavenCS(dsnUri); }

        readonly string m_StoreUrl, m_Auth;
        string m_Username, m_UserId;
        public string environment;
        public string app_version;

        /// <summary>A DSN is SCHEME://KEY[:SECRET]@HOST/PROJECT.</summary>
        Unity3DRavenCS(string dsnUri)
        {
            Uri dsn;
            if (!Uri.TryCreate(dsnUri, UriKind.Absolute, out dsn) || dsn.UserInfo.Length == 0 || dsn.AbsolutePath.Trim('/').Length == 0)
                return;
            var keys = dsn.UserInfo.Split(':');
            m_StoreUrl = dsn.Scheme + "://" + dsn.Authority + "/api/" + dsn.AbsolutePath.Trim('/') + "/store/";
            m_Auth = "Sentry sentry_version=5, sentry_client=Unity3DRavenCS, sentry_key=" + keys[0]
                + (keys.Length > 1 ? ", sentry_secret=" + keys[1] : "");
        }

        /// <summary>Whether the DSN names a service to send to.</summary>
        public bool CanSend { get { return m_StoreUrl != null; } }

        public void SetUserInfo(string username, string userid) { m_Username = username; m_UserId = userid; }

        public void CaptureMessage(string message, LogType logType, Dictionary<string, string> tags, Dictionary<string, string> extra)
        {
            Send(Event(message, logType, tags, extra));
        }

        public void CaptureException(string message, string stackTrace, Dictionary<string, string> tags, Dictionary<string, string> extra, List<Breadcrumb> breadcrumbs)
        {
            var report = Event(message, LogType.Exception, tags, extra);
            var frames = new JsonArray();
            foreach (var line in (stackTrace ?? "").Split('\n'))
                if (line.Trim().Length > 0) frames.Insert(0, new JsonObject { ["function"] = line.Trim() });
            report["exception"] = new JsonObject { ["values"] = new JsonArray(new JsonObject
            {
                ["type"] = message.Split(':')[0], ["value"] = message, ["stacktrace"] = new JsonObject { ["frames"] = frames },
            }) };
            var crumbs = new JsonArray();
            foreach (var crumb in breadcrumbs ?? new List<Breadcrumb>())
                crumbs.Add(new JsonObject { ["timestamp"] = crumb.timestamp.ToString("o"), ["message"] = crumb.message, ["level"] = Level(crumb.type) });
            report["breadcrumbs"] = new JsonObject { ["values"] = crumbs };
            Send(report);
        }

        JsonObject Event(string message, LogType logType, Dictionary<string, string> tags, Dictionary<string, string> extra)
        {
            return new JsonObject
            {
                ["event_id"] = Guid.NewGuid().ToString("N"),
                ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                ["platform"] = "csharp",
                ["level"] = Level(logType),
                ["message"] = message,
                ["environment"] = environment,
                ["release"] = app_version,
                ["user"] = new JsonObject { ["id"] = m_UserId, ["username"] = m_Username },
                ["tags"] = Strings(tags),
                ["extra"] = Strings(extra),
            };
        }

        static string Level(LogType type)
        {
            return type == LogType.Log ? "info" : type == LogType.Warning ? "warning" : "error";
        }

        static JsonObject Strings(Dictionary<string, string> values)
        {
            var json = new JsonObject();
            if (values != null)
                foreach (var pair in values) json[pair.Key] = pair.Value;
            return json;
        }

        void Send(JsonObject report)
        {
            if (!CanSend) return;
            var request = new HttpRequestMessage(HttpMethod.Post, m_StoreUrl)
            {
                Content = new StringContent(report.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            request.Headers.TryAddWithoutValidation("X-Sentry-Auth", m_Auth);
            // the client's background send: a failed one is dropped, as a client without the network drops it
            s_Http.SendAsync(request).ContinueWith(task => { if (task.IsCompletedSuccessfully) task.Result.Dispose(); });
        }
    }

    /// <summary>A log line kept to go with the next report; Set reuses it for a newer line.</summary>
    public class Breadcrumb
    {
        public string message { get; private set; }
        public LogType type { get; private set; }
        public DateTime timestamp { get; private set; }

        public Breadcrumb(string message, LogType type) { Set(message, type); }

        public void Set(string message, LogType type)
        {
            this.message = message;
            this.type = type;
            timestamp = DateTime.UtcNow;
        }
    }
}
