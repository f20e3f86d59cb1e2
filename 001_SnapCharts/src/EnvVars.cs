/*
 * Reads named settings for the process. It checks an in-memory override table first, then the
 * process environment, then falls back to the caller's default. Each property wraps GetArg with a
 * fixed upper-case name and an empty-string default.
 */
using System;
using System.Collections.Generic;

public static class EnvVars
{
    /// <summary>
    /// Keys are looked up after upper-casing, so an entry only matches if it is stored in upper
    /// case.
    /// </summary>
    private static Dictionary<string, string> testEnvVars = new Dictionary<string, string>();

    public static string GetArg(string var, string def = "")
    {
        // Makes "procname" and "PROCNAME" read the same setting. ToUpper uses the current culture.
        var = var.ToUpper();

        string val = null;
        if(testEnvVars.TryGetValue(var, out val))
        {
            return val;
        }

        val = System.Environment.GetEnvironmentVariable(var);
        // An unset variable gives null and falls through to def. A variable set to empty text is
        // returned as empty, not replaced by def.
        if (val != null)
        {
            return val;
        }

        return def;
    }


    #region Variables

    public static string ProcName
    {
        get { return GetArg("ALLERA_PROCNAME", string.Empty); }
    }

    public static string ProcId
    {
        get { return GetArg("ALLERA_PROCID", string.Empty); }
    }

    public static string AlleraSecret
    {
        get { return GetArg("ALLERA_SECRET", string.Empty); }
    }

    public static string AlleraRole
    {
        get { return GetArg("ALLERA_ROLE", string.Empty); }
    }

    public static string AlleraUrl
    {
        get { return GetArg("ALLERA_URL", string.Empty); }
    }

    public static string PhantasmUrl
    {
        get { return GetArg("PHANTASM_URL", string.Empty); }
    }

    public static string SentryDsn
    {
        get { return GetArg("SENTRY_DSN", string.Empty); }
    }

    #endregion
}
