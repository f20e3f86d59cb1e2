/*
 * Reads flags and values from the process command line. Every flag comparison is case-insensitive
 * and checks all arguments, including the executable path at index 0. Values are returned exactly
 * as written. Each property scans the arguments again on every read, except IsAutopilot and
 * IsAutopilotHeadless, which are cached after their first read.
 */
using System;

public static class CommandLine
{
    static string[] GetArgs()
    {
        return Environment.GetCommandLineArgs();
    }

    /// <summary>
    /// Both sides are lowercased, so "-allowMultipleLogins" matches "-ALLOWMULTIPLELOGINS".
    /// </summary>
    public static bool IsArg(string argname)
    {
        argname = argname.ToLower();
        string[] args = GetArgs();
        if (args == null)
            return false;

        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].ToLower() == argname)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the argument that follows the first occurrence of the flag, or def if there is none.
    /// Example: with "-locale de", Locale returns "de"; with no -locale, it returns string.Empty.
    /// </summary>
    public static string GetArg(string precede, string def = "")
    {
        precede = precede.ToLower();
        string[] args = GetArgs();
        if (args == null)
            return def;

        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].ToLower() == precede)
            {
                // A flag given as the last argument has no value after it, so the scan moves on
                // and may end with def.
                if (i < args.Length - 1)
                {
                    return args[i + 1];
                }
            }
        }
        return def;
    }

    /// <summary>
    /// Passing def.ToString() means a missing flag parses back to def. A value that is not an
    /// integer, such as "-connecttolocalport abc", also gives def (0 by default).
    /// </summary>
    public static int GetArgInt(string precede, int def = 0)
    {
        int value = def;
        if (int.TryParse(GetArg(precede, def.ToString()), out value))
        {
            return value;
        }
        return def;
    }

    public static bool IsServer
    {
        get { return IsArg("-server"); }
    }

    public static string CustomIp
    {
        get { return GetArg("-customip", string.Empty); }
    }

    public static string ProcName
    {
        get { return GetArg("-customname", string.Empty); }
    }

    public static string ConnectTo
    {
        get { return GetArg("-connectto", string.Empty); }
    }

    public static int OverrideConnectToLocalPort
    {
        get { return GetArgInt("-connecttolocalport"); }
    }

    public static bool DoesConnectToLocal
    {
        get { return IsArg("-connecttolocal"); }
    }

    static bool? _IsAutopilot;

    public static bool IsAutopilot
    {
        get
        {
            // The result is kept in the nullable field, so later reads skip the argument scan.
            _IsAutopilot = _IsAutopilot ?? IsArg("-autopilot");
            return _IsAutopilot.Value;
        }
    }

    static bool? _IsAutopilotHeadless;

    public static bool IsAutopilotHeadless
    {
        get
        {
            _IsAutopilotHeadless = _IsAutopilotHeadless ?? IsArg("-autopilotheadless");
            return _IsAutopilotHeadless.Value;
        }
    }

    public static bool IsNoRender
    {
        get { return IsArg("-norender"); }
    }

    public static string LoginAs
    {
        get { return GetArg("-loginas", string.Empty); }
    }

    public static string Mail
    {
        get { return GetArg("-mail", string.Empty); }
    }

    public static string Password
    {
        get { return GetArg("-password", string.Empty); }
    }

    public static bool IsLanMode
    {
        get { return IsArg("-lanmode"); }
    }

    public static string ProcId
    {
        get { return GetArg("-procid", string.Empty); }
    }

    public static string StatusUrl
    {
        get { return GetArg("-statusurl", string.Empty); }
    }

    public static string Scenario
    {
        get { return GetArg("-scenario", string.Empty); }
    }

    public static bool AllowMultipleLogins
    {
        get { return IsArg("-allowMultipleLogins"); }
    }

    public static bool IgnoreSteamBranchForConnection
    {
        get { return IsArg("-ignoreSteamBranchForConnection"); }
    }

    public static string ConnectionConfig
    {
        get { return GetArg("-connectionConfig", string.Empty); }
    }

    public static string MaxPlayers
    {
        get { return GetArg("-maxPlayers", string.Empty); }
    }

    public static string MaxConnections
    {
        get { return GetArg("-maxConnections", string.Empty); }
    }

    public static bool DoesGCEveryFrame
    {
        get { return IsArg("-gcEveryFrame"); }
    }

    public static string Locale
    {
        get { return GetArg("-locale", string.Empty); }
    }

    public static bool IsAppendingShortLog
    {
        get { return IsArg("-appendShortLog"); }
    }
}
