/*
 * Writes space-separated debug lines to two log files one folder above the project's data folder.
 * Every method carries the AB_LOGGER conditional, so when that symbol is not defined all calls are
 * dropped at compile time, argument evaluation included. Setup must run first: it sets both paths
 * and empties the files. Log2 writes each line to both files, and Log writes it to one.
 */
using System.IO;
using System.Text;
using Debug = UnityEngine.Debug;
using UnityEngine;
using System.Diagnostics;

public static class ABLogger
{
    static string aFile;
    static string bFile;
    static bool isSetupDone;

    [Conditional("AB_LOGGER")]
    public static void Setup()
    {
        aFile = Path.Combine(Application.dataPath, "../a.log");
        bFile = Path.Combine(Application.dataPath, "../b.log");
        File.WriteAllText(aFile, string.Empty);
        File.WriteAllText(bFile, string.Empty);
        isSetupDone = true;
    }

    [Conditional("AB_LOGGER")]
    public static void Log2(params object[] p)
    {
        StringBuilder sb = new StringBuilder();
        foreach (object o in p)
        {
            // Each argument is followed by one space, so Log2(1, "x") writes "1 x " and then a
            // newline.
            sb.AppendFormat("{0} ", o);
        }
        sb.AppendLine();
        File.AppendAllText(aFile, sb.ToString());
        File.AppendAllText(bFile, sb.ToString());
    }

    [Conditional("AB_LOGGER")]
    public static void Log(bool isA, params object[] p)
    {
        StringBuilder sb = new StringBuilder();
        foreach (object o in p)
        {
            sb.AppendFormat("{0} ", o);
        }
        sb.AppendLine();
        // isA picks the file: true writes to a.log and false writes to b.log.
        File.AppendAllText(isA ? aFile : bFile, sb.ToString());
    }
}
