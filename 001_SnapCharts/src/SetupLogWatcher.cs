/*
 * Hooks the scene's LogWatcher so its log posts go through the game's backend. Start finds the
 * LogWatcher and installs PostLogContent as its post override, and Init reads the game config to
 * decide whether this peer may upload. An upload first checks the account with GetSelf, then
 * writes the log to a temp file, uploads it and passes the upload result to the callback. Every
 * failure passes a string beginning with "ERROR:" instead.
 */
using UnityEngine;
using Backend;
using System.IO;
using Allera;
using VeldeNia.Common;

public class SetupLogWatcher : MonoBehaviour
{
    /// <summary>
    /// Stays false until Init sees a Client or ClientServer role, so a server, or a peer whose
    /// config has no role, never uploads.
    /// </summary>
    private bool isClient;
    void Start()
    {
        SetupLogWatcherUploads();
    }

    private void SetupLogWatcherUploads()
    {
        var logWatcher = Object.FindObjectOfType<LogWatcher>();
        logWatcher.PostLogContentOverride = PostLogContent;
    }

    private void PostLogContent(string content, System.Action<string> logCallback, string userID)
    {
        IApiClient apiClient = null;
        // Any exception while reaching the backend client leaves apiClient null, which falls
        // through to the error callback below.
        try
        {
            apiClient = GameClient.Instance.Persist.backendClient;
        }
        catch
        {
            apiClient = null;
        }

        if (isClient && apiClient != null)
        {
            var whoTask = apiClient.GetSelf();
            whoTask.OnComplete += (_1) =>
            {
                if (!whoTask.IsFaulted)
                {
                    var tempFile = Path.GetTempFileName();
                    File.WriteAllText(tempFile, content);
                    var uploadTask = SBABackendHelper.CreateUserUpload(this,
                        apiClient, "errorlog", "log",
                        userID, "text/plain", tempFile, true);
                    uploadTask.OnComplete += (_) => {
                        logCallback(!uploadTask.IsFaulted ? uploadTask.Result : $"ERROR: {uploadTask.Fault}");
                    };
                } else
                {
                    logCallback($"ERROR: {whoTask.Fault}");
                }
            };
        } else
        {
            logCallback($"ERROR: no api found to upload anything");
        }
    }

    public void Init(GameConfig gameConfig)
    {
        if (gameConfig.peerRole != null)
        {
            switch (gameConfig.peerRole.Value)
            {
                case (Copper.PeerRole.Client):
                    {
                        isClient = true;
                        break;
                    }

                case (Copper.PeerRole.Server):
                    {
                        isClient = false;
                        break;
                    }

                case (Copper.PeerRole.ClientServer):
                    {
                        isClient = true;
                        break;
                    }
            }
        }
    }

}
