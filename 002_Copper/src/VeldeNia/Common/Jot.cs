using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// The project's logger. Arguments are joined with spaces into one line. Out, Warn and Error
    /// always log; Msg logs only when its tag was switched on with SetMsgEnabled, and its line
    /// starts with the tag in brackets, e.g. "[audit] flushed 3". Lines at or above
    /// MinDebugLogLevel go to the Unity console through Debug.Log, LogWarning or LogError; every
    /// line, whatever its level, goes to Callbacks.
    /// </summary>
    public static class Jot
    {
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARN,
            ERROR,
        }

        /// <summary>
        /// Same shape as Application.LogCallback: the line, a stack trace (empty unless the line
        /// holds an exception), and the Unity log type of its level.
        /// </summary>
        public delegate void LogCallback(string msg, string stack, LogType type);

        /// <summary>
        /// Receives every line. A plain delegate rather than an event, so that lines logged past
        /// Jot (Utils.OnDebugLog hands on exceptions) can reach the same receivers.
        /// </summary>
        public static LogCallback Callbacks;

        public static LogLevel MinDebugLogLevel = LogLevel.DEBUG;

        static readonly object s_lock = new object();
        static readonly HashSet<string> s_enabledTags = new HashSet<string>();
        [ThreadStatic] static StringBuilder s_builder;

        /// <summary>
        /// Puts the logger back to its starting state: no tags on, every level shown, no callbacks.
        /// Called once, before anything else logs.
        /// </summary>
        public static void Initialize()
        {
            lock (s_lock)
            {
                s_enabledTags.Clear();
                Callbacks = null;
                MinDebugLogLevel = LogLevel.DEBUG;
            }
        }

        public static void SetMsgEnabled(string tag, bool enabled)
        {
            lock (s_lock)
            {
                if (enabled)
                    s_enabledTags.Add(tag);
                else
                    s_enabledTags.Remove(tag);
            }
        }

        static bool IsMsgEnabled(string tag)
        {
            lock (s_lock)
            {
                return tag != null && s_enabledTags.Contains(tag);
            }
        }

        public static void Out(params object[] args) { Write(LogLevel.INFO, null, args); }
        public static void Out<T1, T2>(T1 a, T2 b) { Write(LogLevel.INFO, null, a, b); }

        /// <summary>
        /// Low verbosity is debug detail, Medium an ordinary line, High a warning.
        /// </summary>
        public static void Out(LogVerbosity verbosity, string msg)
        {
            LogLevel level = verbosity == LogVerbosity.Low ? LogLevel.DEBUG
                : verbosity == LogVerbosity.Medium ? LogLevel.INFO : LogLevel.WARN;
            Write(level, null, msg);
        }

        public static void Warn(params object[] args) { Write(LogLevel.WARN, null, args); }
        public static void Warn<T1>(T1 a) { Write(LogLevel.WARN, null, a); }
        public static void Warn<T1, T2>(T1 a, T2 b) { Write(LogLevel.WARN, null, a, b); }
        public static void Warn<T1, T2, T3>(T1 a, T2 b, T3 c) { Write(LogLevel.WARN, null, a, b, c); }

        public static void Error(params object[] args) { Write(LogLevel.ERROR, null, args); }

        /// <summary>
        /// A tagged debug line, dropped unless the tag is enabled.
        /// </summary>
        public static void Msg(string tag, params object[] args)
        {
            if (!IsMsgEnabled(tag))
                return;
            Write(LogLevel.DEBUG, tag, args);
        }

        static void Write(LogLevel level, string tag, params object[] args)
        {
            string stack = "";
            if (s_builder == null)
                s_builder = new StringBuilder(256);
            StringBuilder sb = s_builder;
            sb.Length = 0;
            if (tag != null)
                sb.Append('[').Append(tag).Append("] ");
            if (args == null)
            {
                sb.Append("null");
            }
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (i > 0)
                        sb.Append(' ');
                    object arg = args[i];
                    sb.Append(arg == null ? "null" : arg.ToString());
                    var e = arg as Exception;
                    if (e != null && e.StackTrace != null)
                        stack = e.StackTrace;
                }
            }
            string line = sb.ToString();

            LogType type = level == LogLevel.ERROR ? LogType.Error : level == LogLevel.WARN ? LogType.Warning : LogType.Log;
            if (level >= MinDebugLogLevel)
            {
                if (type == LogType.Error)
                    Debug.LogError(line);
                else if (type == LogType.Warning)
                    Debug.LogWarning(line);
                else
                    Debug.Log(line);
            }

            // Lines may come from any thread; callbacks are called one line at a time.
            lock (s_lock)
            {
                if (Callbacks != null)
                    Callbacks(line, stack, type);
            }
        }
    }
}
