using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// Small helpers used all over the game: player-facing log lines, time and ids, rotation maths
/// and stat combining. Rotations are in degrees, clockwise from up, as units use them.
/// </summary>
public static class Utils
{
    #region logging
    /// <summary>
    /// Tags of Jot.Msg lines that are also shown in chat (LogConfig.isInChat).
    /// </summary>
    public static readonly HashSet<string> MessagesLoggedToChat = new HashSet<string>();

    /// <summary>
    /// Shows message in chat, and also writes it to the log unless writeToLog is false.
    /// </summary>
    public static void Log(string message, bool writeToLog = true)
    {
        if (writeToLog)
            Debug.Log(message);
        AddToChat(message, Color.white);
    }

    public static void LogWarning(string message)
    {
        Debug.LogWarning(message);
        AddToChat(message, Magic.COLOR_WARN);
    }

    /// <summary>
    /// A Jot callback: lines of tags in MessagesLoggedToChat also go to chat.
    /// </summary>
    public static void OnJotLog(string msg, string stack, LogType type)
    {
        // Jot.Msg lines start with their tag in brackets: "[tag] ...".
        if (msg == null || !msg.StartsWith("["))
            return;
        int end = msg.IndexOf(']');
        if (end < 0 || !MessagesLoggedToChat.Contains(msg.Substring(1, end - 1)))
            return;
        AddToChat(msg, type == LogType.Log ? Color.white : type == LogType.Warning ? Magic.COLOR_WARN : Magic.COLOR_NEGATIVE);
    }

    /// <summary>
    /// An Application.logMessageReceived handler: exceptions and failed assertions, which never
    /// pass through Jot, are handed to Jot's callbacks with their stack traces, so the log files
    /// those callbacks write hold them too.
    /// </summary>
    public static void OnDebugLog(string condition, string stackTrace, LogType type)
    {
        if (type != LogType.Exception && type != LogType.Assert)
            return;
        var callbacks = Jot.Callbacks;
        if (callbacks != null)
            callbacks(condition, stackTrace, type);
    }

    static void AddToChat(string message, Color color)
    {
        if (ChatPanel.Instance != null)
            ChatPanel.Instance.AddText(message, color);
    }
    #endregion

    #region time and ids
    /// <summary>
    /// Whole seconds since 1970-01-01 UTC.
    /// </summary>
    public static int GetUnixTime()
    {
        return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// A new 32-character hex id, unique for all practical purposes.
    /// </summary>
    public static string GenerateRandomId()
    {
        return Guid.NewGuid().ToString("N");
    }

    const string RandomStringChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// length letters and digits from a cryptographic source, good enough for a generated
    /// password.
    /// </summary>
    public static string GetRandomString(int length)
    {
        var sb = new StringBuilder(length);
        for (int i = 0; i < length; i++)
            sb.Append(RandomStringChars[RandomNumberGenerator.GetInt32(RandomStringChars.Length)]);
        return sb.ToString();
    }
    #endregion

    #region rotation
    /// <summary>
    /// MathPlus.NormalizeAngle: the same angle in [-180, 180).
    /// </summary>
    public static float normalizeAngle(float angle)
    {
        return MathPlus.NormalizeAngle(angle);
    }

    /// <summary>
    /// True when the shortest turn from b to a is clockwise, that is a is ahead of b for a
    /// clockwise turn. Equal angles are not clockwise.
    /// </summary>
    public static bool aClockwiseFromB(float a, float b)
    {
        return MathPlus.NormalizeAngle(a - b) > 0f;
    }

    public static Quaternion QuaternionFromRotation(float rotation)
    {
        return Quaternion.AngleAxis(rotation, Vector3.back);
    }

    /// <summary>
    /// The rotation that points up towards dir: (0, 1) gives 0, (1, 0) gives 90.
    /// </summary>
    public static float RotationFromDirection(Vector2 dir)
    {
        return MathPlus.NormalizeAngle(90f - Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
    }

    public static float RotationFromTransform(Transform t)
    {
        return RotationFromDirection(t.up);
    }

    /// <summary>
    /// Length of v in the XY plane, ignoring z.
    /// </summary>
    public static float EuclideanNorm2D(Vector3 v)
    {
        return Mathf.Sqrt(v.x * v.x + v.y * v.y);
    }

    /// <summary>
    /// The part of change reached at t (0..1), starting slowly.
    /// </summary>
    public static float quadraticEaseIn(float change, float t)
    {
        return change * t * t;
    }

    /// <summary>
    /// The part of change reached at t (0..1), ending slowly.
    /// </summary>
    public static Vector3 quadraticVectorEaseOut(Vector3 change, float t)
    {
        return change * (t * (2f - t));
    }
    #endregion

    #region stats
    /// <summary>
    /// The sum of the mods' adds.
    /// </summary>
    public static float CombineAdditiveStats(List<AdditiveStatMod> mods)
    {
        var total = AdditiveStatMod.Zero;
        for (int i = 0; i < mods.Count; i++)
            total.Merge(mods[i]);
        return total.Add;
    }

    /// <summary>
    /// The mods merged into one multiplier: (1 + the sum of adds) times the product of muls.
    /// </summary>
    public static float CombineMultiplicativeStats(List<MultiplicativeStatMod> mods)
    {
        var total = MultiplicativeStatMod.One;
        for (int i = 0; i < mods.Count; i++)
            total.Merge(mods[i]);
        return total.CombinedMultiplier;
    }

    /// <summary>
    /// (base + add) * multiplier + postAdd.
    /// </summary>
    public static float EvaluateStatsEquation(float baseStat, float multiplier, float add, float postAdd)
    {
        return (baseStat + add) * multiplier + postAdd;
    }
    #endregion

    #region misc
    public static bool HasFlag<TEnum>(TEnum value, TEnum flag) where TEnum : struct
    {
        long f = Convert.ToInt64(flag);
        return (Convert.ToInt64(value) & f) == f;
    }

    public static void Increment(Dictionary<string, int> dict, string key, int by)
    {
        dict.IncValue(key, by);
    }

    public static string JoinSetMembers<T>(HashSet<T> set, string separator)
    {
        return string.Join(separator, set);
    }

    /// <summary>
    /// Enum.TryParse, case-sensitive; names and numbers are both accepted.
    /// </summary>
    public static bool ParseEnum<T>(string s, out T value) where T : struct
    {
        return Enum.TryParse(s, out value);
    }
    #endregion
}
