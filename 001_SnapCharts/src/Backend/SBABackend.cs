/*
 * Picks a concrete client for a remote account and game service and hides it behind an abstract
 * API, and adds a helper for a three-step user file upload. Create chooses the backend from
 * config. The Allera implementation needs calls in order: Setup creates a persistent GameObject
 * that hosts coroutines; SetConnectionConfig builds the Api client on that host and hooks its
 * timing events; SetSecretConfig and SetSessionTicket then write into that client. Most request
 * methods forward to the client unchanged. SBABackendHelper chains slot allocation, a raw PUT of
 * the file bytes and a POST to a finish URL, and reports the slot's download URL through one
 * UTask.
 */
using VeldeNia.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Backend
{
    public abstract class SBABackend : IApiClient
    {
        /// <summary>
        /// Only the exact string "allera" maps to a backend. Any other value, including null or a
        /// different case, leaves backend null and throws InvalidOperationException naming that
        /// value.
        /// </summary>
        public static SBABackend Create(GlobalConfig config)
        {
            SBABackend backend = null;

            if (config.backend == "allera")
                backend = new SBABackendAllera();

            if (backend == null)
                throw new InvalidOperationException($"{config.backend} is not a valid backend");

            return backend;
        }

        public abstract void Setup(Func<string, ItemConfig> getItemConfig, bool shouldBeEnabled);
        public abstract void SetSecretConfig(Dictionary<string, string> configs, GameConfig gameConfig);
        public abstract void SetConnectionConfig(Dictionary<string, string> configs, GameConfig gameConfig);
        public abstract void SetSessionTicket(string sessionTicket, GeneralID userid);

        public event Action<Allera.Timing> EvTrackTiming;
        /// <summary>
        /// Re-raises a timing event to this backend's subscribers, and does nothing when there are
        /// none. SBABackendAllera attaches this to the client's OnTiming in SetConnectionConfig.
        /// </summary>
        protected void DeliverTrackTiming(Allera.Timing t) { EvTrackTiming?.Invoke(t); }

        public abstract UTask IsReachable();
        public abstract UTask<Allera.ServerHost> StartServer(Allera.ServerStartInfo info);
        public abstract UTask<Allera.AccountOrQueueToken> Login(string username, string password);
        public abstract UTask<Allera.AccountOrQueueToken> LoginExternalAuth(string externalAuthName, string externalAuthTicket);
        public abstract UTask<Allera.AccountOrQueueToken> Signup(string username, string password, string email, string steamTicket, string netEaseTicket);
        public abstract UTask<Allera.AccountOrQueueToken> QueueCheck(Allera.QueueToken token);
        public abstract UTask<Allera.Account> GetSelf();
        public abstract UTask<Allera.Account> GetSessionAccount(string sessionTicket);
        public abstract UTask<List<Allera.Character>> GetCharacters(GeneralID accountId, string sessionTicket);
        public abstract UTask SaveCharacter(GeneralID accountId, string sessionTicket, Allera.Character character);
        public abstract UTask DeleteCharacter(GeneralID accountId, string sessionTicket, string characterId);
        public abstract UTask<List<Allera.Item>> GetUserInventory(GeneralID accountId, string sessionTicket);
        public abstract UTask GiveUserItem(GeneralID accountId, string sessionTicket, Allera.Item item, string reason);
        public abstract UTask UpdateProc(Allera.ServerHost host, List<GeneralID> userIds);
        public abstract UTask<Allera.Account> GetUserServer(GeneralID userId);
        public abstract UTask SendAccountRecoveryEmail(string email);
        public abstract UTask SendAccountRecoveryUsername(string username);
        public abstract UTask<string> GetRegionByIp(string ip);
        public abstract UTask<string> GetMyRegion();
        /// <summary>
        /// The ID generators are synchronous and, in the Allera implementation, are built locally
        /// without a server call.
        /// </summary>
        public abstract string GenerateItemId();
        public abstract string GenerateCharacterId();
        public abstract string GenerateProcId();
        public abstract void CheckForLongRunningTasks();
        public abstract UTask<Allera.UploadSlot> AllocateUserUploadSlot(string path, string tag, string comment, string mime);
        public abstract UTask<Allera.UploadSlot> AllocateUserUploadSlot(GeneralID userId, string sessionTicket, string path, string tag, string comment, string mime);
        public abstract UTask ResendEmailVerificationKey();
        public abstract UTask ChangeEmail(string email);
    }

    public class SBABackendAllera : SBABackend
    {
        /// <summary>
        /// Set by Setup and passed to the Api client in SetConnectionConfig. If SetConnectionConfig
        /// runs before Setup, the client is built with a null context.
        /// </summary>
        MonoBehaviour coroutineContext;
        string url;
        /// <summary>
        /// Null until SetConnectionConfig runs. SetSecretConfig, SetSessionTicket and every
        /// forwarding method dereference it, so calling them earlier throws NullReferenceException.
        /// </summary>
        Allera.Api client;
        GeneralIDGenerator idGenerator = new GeneralIDGenerator();

        /// <summary>
        /// An empty component used only as a host for StartCoroutine, which needs a MonoBehaviour
        /// attached to a GameObject.
        /// </summary>
        class CoroutineContext : MonoBehaviour
        {
        }

        /// <summary>
        /// Both parameters are ignored. Each call creates another GameObject and replaces
        /// coroutineContext with a component on the new object.
        /// </summary>
        public override void Setup(Func<string, ItemConfig> getItemConfig, bool shouldBeEnabled)
        {
            var portable = new GameObject("Allera");
            // DontDestroyOnLoad keeps the host alive across scene loads so coroutines running on
            // it are not stopped. HideFlags.DontSave keeps it out of saved scenes.
            GameObject.DontDestroyOnLoad(portable);
            portable.hideFlags = HideFlags.DontSave;
            coroutineContext = portable.AddComponent<CoroutineContext>();
        }

        public override void SetSecretConfig(Dictionary<string, string> configs, GameConfig gameConfig)
        {
            // The allera_key entry must exist even when gameConfig overrides it, since the indexer
            // throws on a missing key before the override is checked.
            string secret = configs["allera_key"];
            if (!string.IsNullOrEmpty(gameConfig.AlleraSecret))
            {
                secret = gameConfig.AlleraSecret;
            }

            // Writes into the current client, so this must follow SetConnectionConfig. A later
            // SetConnectionConfig builds a new client and the key set here is not carried over.
            client.SecretKey = secret;
        }

        /// <summary>
        /// Overwrites the session and user stored on the current client. Like the secret key, these
        /// are lost if SetConnectionConfig later replaces the client.
        /// </summary>
        public override void SetSessionTicket(string sessionTicket, GeneralID userid)
        {
            client.CurrentSessionId = sessionTicket;
            client.CurrentUserId = userid;
        }

        /// <summary>
        /// The precedence is the reverse of SetSecretConfig. A non-empty gameConfig.AlleraUrl wins,
        /// and configs["allera_url"] is only read, and only throws KeyNotFoundException if missing,
        /// when that override is empty. Each call builds a new client, so SetSecretConfig and
        /// SetSessionTicket must be called again afterwards.
        /// </summary>
        public override void SetConnectionConfig(Dictionary<string, string> configs, GameConfig gameConfig)
        {
            url = gameConfig.AlleraUrl;

            if (string.IsNullOrEmpty(url))
            {
                url = configs["allera_url"];
            }

            client = new Allera.Api(url, coroutineContext);
            // Subscribed on the newly built client, so each client instance carries exactly one
            // forwarding handler from this backend.
            client.OnTiming += DeliverTrackTiming;
            // Network problem reports are labelled with the resolved URL.
            NetworkProblemReporter.NetworkName = url;
        }

        /// <summary>
        /// Makes a new GeneralID of the given type and returns its Base64 text form. Item IDs use
        /// the CharacterItem type.
        /// </summary>
        private string GenerateId(GeneralIDType typid)
        {
            return idGenerator.MakeID(typid).ToBase64();
        }

        public override string GenerateItemId()
        {
            return GenerateId(GeneralIDType.CharacterItem);
        }

        public override string GenerateProcId()
        {
            return GenerateId(GeneralIDType.Proc);
        }

        public override string GenerateCharacterId()
        {
            return GenerateId(GeneralIDType.Character);
        }

        public override UTask<Allera.AccountOrQueueToken> Login(string username, string password)
        {
            return client.Login(username, password);
        }

        public override UTask<Allera.AccountOrQueueToken> LoginExternalAuth(string externalAuthName, string externalAuthTicket)
        {
            // The identity Convert maps the client's result into the returned task without
            // changing the value.
            return client.LoginExternalAuth(externalAuthName, externalAuthTicket)
                .Convert(r => r);
        }

        public override UTask<Allera.AccountOrQueueToken> QueueCheck(Allera.QueueToken token)
        {
            return client.QueueCheck(token);
        }

        /// <summary>
        /// Only the names "ticket_steam" and "ticket_netease" are recognised, and the ticket string
        /// itself is stored as the ID. Any other name leaves the account unchanged.
        /// </summary>
        private void AddExternalAuthTicket(Allera.Account account, string externalAuthName, string externalAuthTicket)
        {
            if (externalAuthName == "ticket_steam")
            {
                account.SteamId = externalAuthTicket;
            }
            else if (externalAuthName == "ticket_netease")
            {
                account.NetEaseId = externalAuthTicket;
            }
        }

        /// <summary>
        /// When the server returns an account rather than a queue token, the caller's username,
        /// email and external ID are written onto it locally, so the returned account has them
        /// filled in whatever the response held. The username is used for both Username and
        /// Normname as typed. A queue-token result is returned untouched.
        /// </summary>
        public override UTask<Allera.AccountOrQueueToken> Signup(string username, string password, string email, string externalAuthName, string externalAuthTicket)
        {
            return client.CreateUser(username, password, email, externalAuthName, externalAuthTicket)
                .Convert(r =>
                {
                    if (!r.IsQueueToken)
                    {
                        r.Account.Username = username;
                        r.Account.Normname = username;
                        r.Account.Email = email;
                        AddExternalAuthTicket(r.Account, externalAuthName, externalAuthTicket);
                    }

                    return r;
                });
        }

        public override UTask SendAccountRecoveryUsername(string username)
        {
            return client.SendAccountRecoveryUsername(username);
        }

        public override UTask SendAccountRecoveryEmail(string email)
        {
            // Throws synchronously instead of returning a faulted UTask, so callers must catch the
            // exception at the call site.
            throw new NotSupportedException();
        }

        public override UTask<Allera.Account> GetSelf()
        {
            return client.GetSelf();
        }

        public override UTask<Allera.Account> GetSessionAccount(string sessionTicket)
        {
            return client.GetSessionAccount(sessionTicket);
        }

        public override UTask<Allera.ServerHost> StartServer(Allera.ServerStartInfo info)
        {
            return client.StartServer(info);
        }

        public override UTask<List<Allera.Character>> GetCharacters(GeneralID accountId, string sessionTicket)
        {
            return client.GetCharacters(accountId, sessionTicket);
        }

        public override UTask SaveCharacter(GeneralID accountId, string sessionTicket, Allera.Character character)
        {
            return client.SaveCharacter(accountId, sessionTicket, character);
        }

        public override UTask DeleteCharacter(GeneralID accountId, string sessionTicket, string characterId)
        {
            return client.DeleteCharacter(accountId, sessionTicket, characterId);
        }

        public override UTask<List<Allera.Item>> GetUserInventory(GeneralID accountId, string sessionTicket)
        {
            return client.GetUserInventory(accountId, sessionTicket);
        }

        public override UTask GiveUserItem(GeneralID accountId, string sessionTicket, Allera.Item item, string reason)
        {
            return client.GiveUserItem(accountId, sessionTicket, item, reason);
        }

        public override UTask UpdateProc(Allera.ServerHost host, List<GeneralID> userIds)
        {
            return client.UpdateProc(host, userIds);
        }

        public override UTask<Allera.Account> GetUserServer(GeneralID userId)
        {
            return client.GetUserServer(userId);
        }

        public override UTask<string> GetRegionByIp(string ip)
        {
            return client.GetRegionByIp(ip);
        }

        public override UTask<string> GetMyRegion()
        {
            return client.GetMyRegion();
        }

        public override UTask IsReachable()
        {
            return client.IsReachable();
        }

        public override UTask ResendEmailVerificationKey()
        {
            return client.ResendEmailVerificationKey();
        }

        public override UTask ChangeEmail(string email)
        {
            return client.ChangeEMail(email);
        }

        public override void CheckForLongRunningTasks()
        {
            // Goes to the static Rest tracker, not the client, so it checks every in-flight
            // Rest.Call, whichever backend started it. It reports only when called, so it needs to
            // be called repeatedly.
            Rest.CheckForLongRunningTasks();
        }

        public override UTask<Allera.UploadSlot> AllocateUserUploadSlot(string path, string tag, string comment, string mime)
        {
            return client.AllocateUserUploadSlot(path, tag, comment, mime);
        }

        public override UTask<Allera.UploadSlot> AllocateUserUploadSlot(GeneralID userId, string sessionTicket, string path, string tag, string comment, string mime)
        {
            return client.AllocateUserUploadSlot(userId, sessionTicket, path, tag, comment, mime);
        }
    }

    public static class SBABackendHelper
    {
        /// <summary>
        /// Reads the whole file into memory synchronously before sending. A missing or unreadable
        /// file throws here rather than faulting the returned task, and CreateUserUpload catches
        /// that. On success the task completes with a null result.
        /// </summary>
        public static UTask ContinueUserUpload(MonoBehaviour coroutineContenxt, IApiClient api, string mime, string file, string upload_url, string finish_url, bool deleteOnComplete)
        {
            var task = new UTask<string>();

            var uploadHandler = new UploadHandlerRaw(File.ReadAllBytes(file));
            var request = new UnityWebRequest(upload_url, "PUT", null, uploadHandler);
            // The upload carries the caller's MIME type and has no download handler, so the PUT
            // response body is not kept.
            request.SetRequestHeader("Content-Type", mime);
            var asyncOp = request.SendWebRequest();

            coroutineContenxt.StartCoroutine(CoroWaitForUploadAndCommplete(coroutineContenxt, request, asyncOp, finish_url, file, task, deleteOnComplete));

            return task;
        }

        /// <summary>
        /// Waits for the PUT to finish. Only a successful PUT starts the finish POST, and that POST
        /// runs in a second coroutine that completes the task, so this coroutine never completes it
        /// on success.
        /// </summary>
        static IEnumerator CoroWaitForUploadAndCommplete(MonoBehaviour coroutineContenxt, UnityWebRequest request, UnityWebRequestAsyncOperation asyncOp, string finish_url, string file, UTask<string> task, bool deleteOnComplete)
        {
            yield return asyncOp;

            if (request.isNetworkError || request.isHttpError)
            {
                Jot.Error("user upload error", request.url, request.error);
                task.CompleteFault(new Exception(request.error));
            }
            else
            {
                // The finish call is a POST with no body and no download handler, even though it
                // declares a JSON content type.
                var request2 = new UnityWebRequest(finish_url, "POST", null, null);
                request2.SetRequestHeader("Content-Type", "application/json");
                var asyncOp2 = request2.SendWebRequest();
                coroutineContenxt.StartCoroutine(CoroCommplete(coroutineContenxt, request2, asyncOp2, file, task, deleteOnComplete));
            }
        }

        /// <summary>
        /// The file is deleted only after the finish POST succeeds, so any failed step leaves it on
        /// disk. If File.Delete throws, the task faults even though the upload itself was
        /// completed.
        /// </summary>
        static IEnumerator CoroCommplete(MonoBehaviour coroutineContenxt, UnityWebRequest request, UnityWebRequestAsyncOperation asyncOp, string file, UTask<string> task, bool deleteOnComplete)
        {
            yield return asyncOp;

            if (request.isNetworkError || request.isHttpError)
            {
                Jot.Error("user upload finish error", request.url, request.error);
                task.CompleteFault(new Exception(request.error));
            }
            else
            {
                try
                {
                    if (deleteOnComplete)
                        File.Delete(file);
                    task.CompleteResult(null);
                }
                catch (Exception e)
                {
                    task.CompleteFault(e);
                }
            }
        }

        /// <summary>
        /// Runs three steps in order: allocate a slot with the overload that takes no user ID,
        /// upload and finish through ContinueUserUpload, then complete with the slot's download
        /// URL. A failure at any step is logged with the tag and faults the returned task, so that
        /// task always completes once the inner tasks do.
        /// </summary>
        public static UTask<string> CreateUserUpload(MonoBehaviour coroutineContenxt, IApiClient api, string path, string tag, string comment, string mime, string file, bool deleteOnComplete)
        {
            var task = new UTask<string>();

            var t0 = api.AllocateUserUploadSlot(path, tag, comment, mime);
            t0.OnComplete += _ =>
            {
                if (t0.IsFaulted)
                {
                    Jot.Error("failed to allocate user upload slot", tag, t0.Fault);
                    task.CompleteFault(t0.Fault);
                }
                else
                {
                    UTask t1;
                    // The try block covers only the synchronous part of ContinueUserUpload,
                    // meaning the file read and request setup. Failures there throw rather than
                    // fault t1.
                    try
                    {
                        t1 = ContinueUserUpload(coroutineContenxt, api, mime, file, t0.Result.upload_url, t0.Result.finish_url, deleteOnComplete);
                    }
                    catch (Exception e)
                    {
                        Jot.Error("failed to upload to user upload slot", tag, e);
                        task.CompleteFault(e);
                        return;
                    }
                    t1.OnComplete += _1 =>
                    {
                        if (t1.IsFaulted)
                        {
                            Jot.Error("failed to upload to user upload slot", tag, t1.Fault);
                            task.CompleteFault(t1.Fault);
                        }
                        else
                        {
                            // The result comes from the slot allocation made before the upload,
                            // not from the PUT or finish responses.
                            task.CompleteResult(t0.Result.download_url);
                        }
                    };
                }
            };

            return task;
        }
    }
}
