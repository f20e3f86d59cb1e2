// Stand-in for Unity3DRavenCS, a Sentry error-report client: it keeps its settings and sends nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity3DRavenCS
{
    public class Unity3DRavenCS
    {
        static Unity3DRavenCS s_Instance;

        public static Unity3DRavenCS instance { get { return s_Instance; } }

        public static void NewInstance(string dsnUri) { s_Instance = new Unity3DRavenCS(dsnUri); }

        readonly string m_Dsn;
        string m_Username, m_UserId;
        public string environment;
        public string app_version;

        Unity3DRavenCS(string dsnUri) { m_Dsn = dsnUri; }

        /// <summary>False: the stand-in sends no report.</summary>
        public bool CanSend { get { return false; } }

        public void SetUserInfo(string username, string userid) { m_Username = username; m_UserId = userid; }

        public void CaptureMessage(string message, LogType logType, Dictionary<string, string> tags, Dictionary<string, string> extra) { }

        public void CaptureException(string message, string stackTrace, Dictionary<string, string> tags, Dictionary<string, string> extra, List<Breadcrumb> breadcrumbs) { }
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
