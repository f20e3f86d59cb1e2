/*
 * Writes Unity log messages to a file. The constructor opens the file, or first rotates it.
 * LogHandler has the shape of Unity's log callback and writes each message with a level prefix.
 * Flush pushes buffered text to disk. If opening fails, the writer stays null and every later call
 * does nothing. GetShortLogLocation is a separate helper that builds a path under a per-user
 * folder.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LogFileHandler
{
    public string logPath;
    StreamWriter logWriter;
    public LogFileHandler(string path,bool tryToAppend)
    {
        try {
            // Example: with tryToAppend true, a 60 MB file is too big to append to and is rotated
            // below, while a 10 MB file is kept and appended to.
            if(tryToAppend && File.Exists(path) && new FileInfo(path).Length > 52428800) // 50MB 1024*1024*50
            {
                //We dont want to append that file which is too big try to delete it and start it from scratch
                Debug.LogFormat("File {0} too big so we dont append",path);
                tryToAppend = false;
            }
            // Only one previous copy is kept. An existing .old file is deleted first because
            // File.Move fails when the target exists. A failure here is only logged as a warning,
            // and the new log is still opened.
            if(!tryToAppend && File.Exists(path))
            {
                string oldPath = path + ".old";
                if (File.Exists(oldPath))
                    File.Delete(oldPath);

                File.Move(path, oldPath);
            }

        } catch (System.Exception ex) {
            Debug.LogWarning("Couldn't move existing log to .old file: " + ex.Message);
        }
        try {
            // FileMode.Append creates the file if it is missing and writes from its end.
            // FileShare.ReadWrite lets other processes read the file while it is open. The writer
            // does not flush on its own, so lines stay buffered until Flush is called.
            logWriter = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
            logWriter.WriteLine(string.Format("===== STARTING NEW LOG STREAM AT {0} {1} =====", Utils.GetUnixTime(), System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff")));
            logPath = path;
            Debug.Log("Created log file " + path);
        } catch (IOException ex) {
            Debug.Log("Couldn't open log file: " + ex.Message);
            logWriter = null;
        } catch (System.Exception ex) {
            Debug.Log("Couldn't open log file: " + ex.Message);
            logWriter = null;
        }
    }

    /// <summary>
    /// Every LogType except plain Log gets a prefix. Exceptions and asserts also get the stack
    /// trace on the following line.
    /// </summary>
    public void LogHandler(string str, string stack, LogType type)
    {
        if (logWriter == null)
        {
            return;
        }

        // I wish the C# compiler had some kind of fall-through thing.
        switch (type)
        {
            case LogType.Log:
                logWriter.WriteLine(str);
                break;
            case LogType.Warning:
                logWriter.Write("Warn: ");
                logWriter.WriteLine(str);
                break;
            case LogType.Error:
                logWriter.Write("ERROR: ");
                logWriter.WriteLine(str);
                break;
            case LogType.Exception:
                logWriter.Write("EXC: ");
                logWriter.WriteLine(str);
                logWriter.WriteLine(stack);
                break;
            case LogType.Assert:
                logWriter.Write("ASSERT: ");
                logWriter.WriteLine(str);
                logWriter.WriteLine(stack);
                break;
        }
    }

    public static string GetShortLogLocation(string filename = "short.log")
    {
        // Unix and MacOSX use HOME, and every other platform joins HOMEDRIVE and HOMEPATH. Asking
        // for the path also creates the folder.
        string homePath = Environment.OSVersion.Platform == PlatformID.Unix ||
            Environment.OSVersion.Platform == PlatformID.MacOSX
            ? Environment.GetEnvironmentVariable("HOME")
            : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

        string folderPath = Path.Combine(homePath, ".SteamworldLogs");
        if (Directory.Exists(folderPath) == false)
        {
            Directory.CreateDirectory(folderPath);
        }

        string path = Path.Combine(folderPath, filename);

        return path;
    }

    public void Flush()
    {
        if (logWriter != null)
        {
            try {
                logWriter.Flush();
            } catch (IOException ex) {
                Debug.Log("Error writing log file: " + ex.Message);
            } catch (System.Exception ex) {
                Debug.Log("Error writing log file: " + ex.Message);
            }
        }
    }
}
