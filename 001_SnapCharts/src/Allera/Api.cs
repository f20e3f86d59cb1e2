using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Backend;
using LitJson;
using UnityEngine;
using UnityEngine.Networking;
using VeldeNia.Common;

namespace Allera {
    /// <summary>
    /// Client of the account service: each call is one HTTP request (a UnityWebRequest waited for
    /// on the given coroutine context) to the service's URL, with the secret key and, once logged
    /// in, the session ticket in its headers. Bodies and answers are JSON; a failed call faults
    /// its task with a Backend.AlleraException that holds the service's error codes.
    /// </summary>
    public class Api {
        const string KEY_HEADER = "X-Allera-Key";
        const string SESSION_HEADER = "X-Allera-Session";

        /// <summary>
        /// A request that gets no answer in this time fails.
        /// </summary>
        const int TIMEOUT_SECONDS = 30;

        readonly string url;
        readonly MonoBehaviour coroutineContext;

        public string SecretKey;
        public string CurrentSessionId;
        public GeneralID CurrentUserId;

        public Api(string url, MonoBehaviour coroutineContext) {
            this.url = url.TrimEnd('/');
            this.coroutineContext = coroutineContext;
        }

        #region login and sign-up
        public UTask<AccountOrQueueToken> Login(string username, string password) {
            var body = new JsonData();
            body["username"] = username;
            body["password"] = password;
            return Call("POST", "/login", body, ReadAccountOrQueueToken);
        }

        /// <summary>
        /// externalAuthName is one of AuthBackends; the ticket is the external service's session
        /// ticket ("user_missing" when no account is bound to its user yet).
        /// </summary>
        public UTask<AccountOrQueueToken> LoginExternalAuth(string externalAuthName, string externalAuthTicket) {
            var body = new JsonData();
            body["auth"] = externalAuthName;
            body["ticket"] = externalAuthTicket;
            return Call("POST", "/login/external", body, ReadAccountOrQueueToken);
        }

        /// <summary>
        /// Creates the account and logs it in; with an external ticket the account is bound to that
        /// ticket's user, so LoginExternalAuth finds it afterwards.
        /// </summary>
        public UTask<AccountOrQueueToken> CreateUser(string username, string password, string email, string externalAuthName, string externalAuthTicket) {
            var body = new JsonData();
            body["username"] = username;
            body["password"] = password;
            body["email"] = email;
            body["auth"] = externalAuthName;
            body["ticket"] = externalAuthTicket;
            return Call("POST", "/users", body, ReadAccountOrQueueToken);
        }

        public UTask<AccountOrQueueToken> QueueCheck(QueueToken token) {
            var body = new JsonData();
            body["queueid"] = token.QueueId;
            body["userid"] = token.UserId.ToBase64();
            return Call("POST", "/queue/check", body, ReadAccountOrQueueToken);
        }

        public UTask SendAccountRecoveryUsername(string username) {
            var body = new JsonData();
            body["username"] = username;
            return Call<object>("POST", "/recovery/username", body, null);
        }
        #endregion

        #region the logged-in account
        /// <summary>
        /// The account of the session, with the nexus servers it may join.
        /// </summary>
        public UTask<Account> GetSelf() {
            return Call("GET", UserPath(CurrentUserId), null, ReadAccount);
        }

        /// <summary>
        /// The account a session ticket belongs to; a game server asks this of the tickets its
        /// players send ("session_invalid" for a ticket the service didn't hand out).
        /// </summary>
        public UTask<Account> GetSessionAccount(string sessionTicket) {
            return Call("GET", "/sessions/" + Uri.EscapeDataString(sessionTicket), null, ReadAccount);
        }

        public UTask ResendEmailVerificationKey() {
            return Call<object>("POST", UserPath(CurrentUserId) + "/email/verification", null, null);
        }

        public UTask ChangeEMail(string email) {
            var body = new JsonData();
            body["email"] = email;
            return Call<object>("PUT", UserPath(CurrentUserId) + "/email", body, null);
        }

        /// <summary>
        /// A slot for one file: PUT it to upload_url, then POST finish_url; it is then served at
        /// download_url (see SBABackendHelper).
        /// </summary>
        public UTask<UploadSlot> AllocateUserUploadSlot(string path, string tag, string comment, string mime) {
            return AllocateUserUploadSlot(CurrentUserId, null, path, tag, comment, mime);
        }

        /// <summary>
        /// A slot of that user's, in the name of its session (else the current one); a game server
        /// asks so for a player of its own.
        /// </summary>
        public UTask<UploadSlot> AllocateUserUploadSlot(GeneralID userId, string sessionTicket, string path, string tag, string comment, string mime) {
            var body = new JsonData();
            body["path"] = path;
            body["tag"] = tag;
            body["comment"] = comment;
            body["mime"] = mime;
            return Call("POST", UserPath(userId) + "/uploads", body, data => new UploadSlot {
                upload_url = data.GetChildS("upload_url"),
                finish_url = data.GetChildS("finish_url"),
                download_url = data.GetChildS("download_url"),
                uploadid = data.GetChildS("uploadid"),
            }, sessionTicket);
        }
        #endregion

        #region characters and items
        // A game server keeps its players' characters and items with the account service, in the
        // name of the player's session.

        public UTask<List<Character>> GetCharacters(GeneralID accountId, string sessionTicket) {
            return Call("GET", UserPath(accountId) + "/characters", null, data => {
                var characters = new List<Character>();
                var list = data.GetChild("characters");
                for (int i = 0; list != null && i < list.Count; i++) {
                    characters.Add(JsonMapper.ToObject<Character>(list[i].ToJson()));
                }
                return characters;
            }, sessionTicket);
        }

        /// <summary>
        /// Stores the character under its id on the account, replacing what was stored before.
        /// </summary>
        public UTask SaveCharacter(GeneralID accountId, string sessionTicket, Character character) {
            return CallText<object>("PUT", UserPath(accountId) + "/characters/" + Uri.EscapeDataString(character.id), JsonMapper.ToJson(character), null, sessionTicket);
        }

        public UTask DeleteCharacter(GeneralID accountId, string sessionTicket, string characterId) {
            return CallText<object>("DELETE", UserPath(accountId) + "/characters/" + Uri.EscapeDataString(characterId), null, null, sessionTicket);
        }

        public UTask<List<Item>> GetUserInventory(GeneralID accountId, string sessionTicket) {
            return Call("GET", UserPath(accountId) + "/items", null, data => {
                var items = new List<Item>();
                var list = data.GetChild("items");
                for (int i = 0; list != null && i < list.Count; i++) {
                    var tags = list[i].GetChild("tags");
                    items.Add(new Item { ItemId = list[i].GetChildS("itemid"), Tags = tags == null ? null : Strings(tags), Data = list[i].GetChild("data") });
                }
                return items;
            }, sessionTicket);
        }

        /// <summary>
        /// Puts the item on the account; the reason is kept with it.
        /// </summary>
        public UTask GiveUserItem(GeneralID accountId, string sessionTicket, Item item, string reason) {
            var body = new JsonData();
            body["itemid"] = item.ItemId;
            body["tags"] = new JsonData();
            body["tags"].SetJsonType(JsonType.Array);
            foreach (var tag in item.Tags) {
                body["tags"].Add(tag);
            }
            body["data"] = item.Data;
            body["reason"] = reason;
            return Call<object>("POST", UserPath(accountId) + "/items", body, null, sessionTicket);
        }
        #endregion

        #region game servers
        /// <summary>
        /// Tells the service of this game server and of the users it holds now: a user plays where
        /// the last server to list it says, until that server lists it no more.
        /// </summary>
        public UTask UpdateProc(ServerHost host, List<GeneralID> userIds) {
            var body = new JsonData();
            body["procname"] = host.procName;
            body["role"] = host.role.ToString().ToLower();
            body["protocolversion"] = host.protocolVersion;
            body["ips"] = new JsonData();
            body["ips"].SetJsonType(JsonType.Array);
            foreach (var ip in host.ips) {
                body["ips"].Add(ip);
            }
            body["peerid"] = host.peerId.ToString();
            body["isready"] = host.isReady;
            body["isreadyandnotclosing"] = host.isReadyAndNotClosing;
            body["playersconnected"] = host.playersConnected;
            body["users"] = new JsonData();
            body["users"].SetJsonType(JsonType.Array);
            foreach (var userId in userIds) {
                body["users"].Add(userId.ToBase64());
            }
            return Call<object>("PUT", "/procs/" + Uri.EscapeDataString(host.procId), body, null);
        }

        /// <summary>
        /// The user's name and the game server it plays on (Account.Server, null while it plays on
        /// none); a game server asks this of a player's friend.
        /// </summary>
        public UTask<Account> GetUserServer(GeneralID userId) {
            return Call("GET", UserPath(userId) + "/server", null, ReadAccount);
        }
        #endregion

        #region service
        public UTask<string> GetMyRegion() {
            return Call("GET", "/region", null, data => data.GetChildS("region", AlleraConst.REGION_UNKNOWN));
        }

        public UTask<string> GetRegionByIp(string ip) {
            return Call("GET", "/region/" + Uri.EscapeDataString(ip), null, data => data.GetChildS("region", AlleraConst.REGION_UNKNOWN));
        }

        public UTask IsReachable() {
            return Call<object>("GET", "/ping", null, null);
        }

        /// <summary>
        /// A game server of the scenario in the role (a dungeon's, a tutorial's) that the service
        /// runs for the servers that ask ("server_missing" when it has none).
        /// </summary>
        public UTask<ServerHost> StartServer(ServerStartInfo info) {
            return CallText("POST", "/servers", JsonMapper.ToJson(info), text => ReadServerHost(JsonMapper.ToObject(text)));
        }
        #endregion

        #region requests
        static string UserPath(GeneralID userId) {
            return "/users/" + Uri.EscapeDataString(userId.ToBase64());
        }

        UTask<T> Call<T>(string method, string path, JsonData body, Func<JsonData, T> read, string session = null) {
            return CallText(method, path, body == null ? null : body.ToJson(),
                read == null ? (Func<string, T>)null : text => read(JsonMapper.ToObject(text)), session);
        }

        /// <summary>
        /// Sends the request, in the name of the session (else the current one), and reads the
        /// answer with read (null: the answer is not read). Any failure, an answer that doesn't
        /// read included, faults the task with an AlleraException.
        /// </summary>
        UTask<T> CallText<T>(string method, string path, string body, Func<string, T> read, string session = null) {
            var task = new UTask<T>(string.Format("allera {0} {1}", method, path));
            var download = new DownloadHandlerBuffer();
            var upload = body == null ? null : new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            var request = new UnityWebRequest(url + path, method, download, upload);
            request.timeout = TIMEOUT_SECONDS;
            request.SetRequestHeader("Content-Type", "application/json");
            if (SecretKey != null) {
                request.SetRequestHeader(KEY_HEADER, SecretKey);
            }
            if ((session ?? CurrentSessionId) != null) {
                request.SetRequestHeader(SESSION_HEADER, session ?? CurrentSessionId);
            }
            coroutineContext.StartCoroutine(WaitAndFinish(request, request.SendWebRequest(), download, task, read, path, DateTime.UtcNow));
            return task;
        }

        /// <summary>
        /// Each request's timing, once it is answered or fails.
        /// </summary>
        public event Action<Timing> OnTiming;

        IEnumerator WaitAndFinish<T>(UnityWebRequest request, UnityWebRequestAsyncOperation asyncOp, DownloadHandlerBuffer download, UTask<T> task, Func<string, T> read, string path, DateTime start) {
            yield return asyncOp;
            if (OnTiming != null) {
                OnTiming(new Timing {
                    Milliseconds = (int)(DateTime.UtcNow - start).TotalMilliseconds, Successful = !request.isNetworkError && !request.isHttpError,
                    HttpCode = (int)request.responseCode, Length = download.data == null ? 0 : download.data.Length, Path = path, StartUtc = start,
                });
            }

            if (request.isNetworkError || request.isHttpError) {
                Jot.Warn("allera request failed", request.url, request.error, download.text);
                task.CompleteFault(ToAlleraException(request.error, request.isNetworkError ? null : download.text));
                yield break;
            }
            T result;
            try {
                result = read == null ? default(T) : read(download.text);
            } catch (Exception e) {
                var error = new AlleraException(string.Format("Unreadable answer from {0}", request.url), e);
                error.Errors.Add(e.Message);
                task.CompleteFault(error);
                yield break;
            }
            task.CompleteResult(result);
        }

        /// <summary>
        /// The service answers a failed call with {"errors": [codes]}; without such an answer (no
        /// connection, a proxy's page) the request's error text stands for the code.
        /// </summary>
        static AlleraException ToAlleraException(string requestError, string response) {
            var errors = new List<string>();
            if (!string.IsNullOrEmpty(response)) {
                try {
                    var list = JsonMapper.ToObject(response).GetChild("errors");
                    for (int i = 0; list != null && list.IsArray && i < list.Count; i++) {
                        errors.Add((string)list[i]);
                    }
                } catch (Exception) {
                    errors.Clear();
                }
            }
            var exception = new AlleraException(errors.Count == 0 ? requestError : string.Format("{0} ({1})", string.Join(", ", errors), requestError));
            if (errors.Count == 0) {
                errors.Add(requestError);
            }
            exception.Errors = errors;
            return exception;
        }
        #endregion

        #region answers
        static AccountOrQueueToken ReadAccountOrQueueToken(JsonData data) {
            var queue = data.GetChild("queue");
            if (queue != null) {
                return new AccountOrQueueToken {
                    QueueToken = new QueueToken {
                        QueueId = queue.GetChildS("queueid"),
                        UserId = GeneralID.FromBase64(queue.GetChildS("userid")),
                        QueuePosition = queue.GetChildI("queueposition"),
                        CheckAgainAt = queue.GetChildDT("checkagainat"),
                    }
                };
            }
            return new AccountOrQueueToken { Account = ReadAccount(data.GetChild("account")) };
        }

        static Account ReadAccount(JsonData data) {
            if (data == null) {
                throw new FormatException("no account in the answer");
            }
            var account = new Account {
                UserId = GeneralID.FromBase64(data.GetChildS("userid")),
                Username = data.GetChildS("username"),
                Normname = data.GetChildS("normname"),
                Email = data.GetChildS("email"),
                Expires = data.GetChildI("expires"),
                SessionTicket = data.GetChildS("sessionticket"),
                SteamId = data.GetChildS("steamid"),
                NetEaseId = data.GetChildS("neteaseid"),
                LockedUntil = data.GetChildI("lockeduntil"),
            };
            var servers = data.GetChild("nexusservers");
            if (servers != null && servers.IsArray) {
                account.NexusServers = new List<ServerHost>();
                for (int i = 0; i < servers.Count; i++) {
                    account.NexusServers.Add(ReadServerHost(servers[i]));
                }
            }
            var server = data.GetChild("server");
            if (server != null && server.IsObject) {
                account.Server = ReadServerHost(server);
            }
            return account;
        }

        static ServerHost ReadServerHost(JsonData data) {
            var ips = data.GetChild("ips");
            var peerId = data.GetChildS("peerid");
            return new ServerHost {
                procId = data.GetChildS("procid"),
                procName = data.GetChildS("procname"),
                role = (ServerRole)Enum.Parse(typeof(ServerRole), data.GetChildS("role"), true),
                region = data.GetChildS("region"),
                protocolVersion = data.GetChildS("protocolversion"),
                ips = ips == null ? null : Strings(ips),
                peerId = string.IsNullOrEmpty(peerId) ? Copper.PeerId.None : Copper.PeerId.FromString(peerId),
                isReady = data.GetChildB("isready"),
                isReadyAndNotClosing = data.GetChildB("isreadyandnotclosing"),
                playersConnected = data.GetChildI("playersconnected"),
                PlayersConnectedOrInFamily = data.GetChildI("playersconnectedorinfamily"),
                playersMax = data.GetChildI("playersmax"),
            };
        }

        static string[] Strings(JsonData list) {
            var strings = new string[list.Count];
            for (int i = 0; i < strings.Length; i++) {
                strings[i] = (string)list[i];
            }
            return strings;
        }

        #endregion
    }
}
