// Stand-in for the Allera account service (the game's web account and login server; not its code): a small
// HTTP server on 127.0.0.1 that keeps accounts, sessions, characters, account items and uploads in memory and
// answers the calls of the game's Allera.Api from what each request carries. A Steam ticket is read with the
// Steam stand-in (SteamStandIn.TryReadTicket). It never grants a purchase: payments answer "unpaid".
// The host or a test starts it; its Url goes into the `connection` config's allera_url.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Steamworks;

namespace AlleraServer
{
    public class AccountService : LocalHttpServer
    {
        const string KeyHeader = "X-Allera-Key";
        const string SessionHeader = "X-Allera-Session";
        const string SteamAuth = "ticket_steam";

        class Account
        {
            public string Id, Username, Normname, Email, Password;
            public ulong SteamId;
            public readonly Dictionary<string, JsonNode> Characters = new Dictionary<string, JsonNode>();
            public readonly JsonArray Items = new JsonArray();
        }

        class Upload
        {
            public string Mime;
            public byte[] Data;
            public bool Finished;
        }

        /// <summary>An answer: the status and the JSON body.</summary>
        class Reply
        {
            public int Status;
            public JsonNode Body;
            public Reply(int status, JsonNode body) { Status = status; Body = body; }
        }

        readonly string m_Key;
        readonly object m_Lock = new object();
        readonly List<Account> m_Accounts = new List<Account>();
        readonly Dictionary<string, Account> m_Sessions = new Dictionary<string, Account>();
        readonly Dictionary<string, Upload> m_Uploads = new Dictionary<string, Upload>();
        readonly JsonArray m_Nexus = new JsonArray();
        /// <summary>The game servers by procid, as each told of itself, and the server each user plays on.</summary>
        readonly Dictionary<string, JsonObject> m_Procs = new Dictionary<string, JsonObject>();
        readonly Dictionary<string, string> m_UserProcs = new Dictionary<string, string>();
        /// <summary>The servers of a scenario in a role (a dungeon's, a tutorial's), apart from the nexus servers.</summary>
        readonly JsonArray m_Servers = new JsonArray();
        /// <summary>Account items given to accounts by name (lower case) before they exist.</summary>
        readonly List<KeyValuePair<string, JsonObject>> m_Given = new List<KeyValuePair<string, JsonObject>>();

        /// <summary>The service's address, "http://127.0.0.1:port".</summary>
        public string Url { get; private set; }

        /// <summary>For tests: each call answered, as "METHOD path status", in order (lock it to read it).</summary>
        public readonly List<string> Answered = new List<string>();

        /// <summary>The region of every address on this machine, and of its nexus servers.</summary>
        public string Region = "UN.UN";

        /// <summary>Starts serving on 127.0.0.1:port (0: a free port); every call but the uploads must carry the key.</summary>
        public AccountService(int port, string key)
        {
            m_Key = key;
            Url = Listen(port, "", "AlleraServer");
        }

        /// <summary>Lists a nexus server of this machine (127.0.0.1:port) in the accounts' nexus servers.</summary>
        public void AddNexus(string procName, int port, string protocolVersion, int playersMax)
        {
            lock (m_Lock)
                m_Nexus.Add(ServerJson(procName, "nexus", port, m_Nexus.Count + 1, protocolVersion, playersMax));
        }

        /// <summary>Lists a server of this machine (127.0.0.1:port) that runs the scenario in the role ("dungeon",
        /// "tutorial"): the service names it to a game server that asks for one (POST servers); it isn't a nexus.</summary>
        public void AddServer(string procName, string scenario, string role, int port, string protocolVersion, int playersMax)
        {
            lock (m_Lock)
            {
                var server = ServerJson(procName, role, port, port, protocolVersion, playersMax);
                server["scenario"] = scenario;
                m_Servers.Add(server);
            }
        }

        /// <summary>A server of this machine (127.0.0.1:port) as the service lists it: ready, and no player on it yet.</summary>
        JsonObject ServerJson(string procName, string role, int port, int peerId, string protocolVersion, int playersMax)
        {
            return new JsonObject
            {
                ["procid"] = NewId(),
                ["procname"] = procName,
                ["role"] = role,
                ["region"] = Region,
                ["protocolversion"] = protocolVersion,
                ["ips"] = new JsonArray("127.0.0.1:" + port),
                ["peerid"] = peerId.ToString(CultureInfo.InvariantCulture),
                ["isready"] = true,
                ["isreadyandnotclosing"] = true,
                ["playersconnected"] = 0,
                ["playersconnectedorinfamily"] = 0,
                ["playersmax"] = playersMax,
            };
        }

        /// <summary>As the service's operator does: gives the account of that name an account item with these
        /// tags, now or, for a name not yet taken, when it signs up.</summary>
        public void GiveItem(string username, string itemId, params string[] tags)
        {
            lock (m_Lock)
            {
                var item = new JsonObject { ["itemid"] = itemId, ["tags"] = new JsonArray(tags.Select(tag => (JsonNode)tag).ToArray()) };
                m_Given.Add(new KeyValuePair<string, JsonObject>(username.ToLowerInvariant(), item));
                HandOnGivenItems();
            }
        }

        /// <summary>Moves the items given by name into the accounts that have that name.</summary>
        void HandOnGivenItems()
        {
            m_Given.RemoveAll(given =>
            {
                var account = FindByName(given.Key);
                if (account != null) account.Items.Add(given.Value);
                return account != null;
            });
        }

        protected override void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var bytes = new MemoryStream();
            request.InputStream.CopyTo(bytes);
            var body = Encoding.UTF8.GetString(bytes.ToArray());
            var path = request.RawUrl.Split('?')[0].Trim('/').Split('/');
            for (int i = 0; i < path.Length; i++) path[i] = Uri.UnescapeDataString(path[i]);

            if (path[0] == "uploads")
            {
                byte[] data;
                string mime;
                lock (m_Lock)
                {
                    response.StatusCode = AnswerUpload(request.HttpMethod, path, bytes.ToArray(), request.ContentType, out data, out mime);
                    lock (Answered) Answered.Add(request.HttpMethod + " " + string.Join("/", path) + " " + response.StatusCode);
                }
                if (data != null) response.ContentType = mime;
                Send(response, data ?? new byte[0]);
                return;
            }

            Reply reply;
            if (m_Key != null && request.Headers[KeyHeader] != m_Key)
                reply = Error(401, "key_invalid");
            else
            {
                JsonObject json = null;
                try { if (body.Length > 0) json = JsonNode.Parse(body) as JsonObject; }
                catch (Exception) { }
                if (body.Length > 0 && json == null)
                    reply = Error(400, "InvalidParams");
                else
                    lock (m_Lock) reply = Route(request.HttpMethod, path, json ?? new JsonObject(), request.Headers[SessionHeader]);
            }
            lock (Answered) Answered.Add(request.HttpMethod + " " + string.Join("/", path) + " " + reply.Status);
            response.StatusCode = reply.Status;
            response.ContentType = "application/json";
            Send(response, Encoding.UTF8.GetBytes((reply.Body ?? new JsonObject()).ToJsonString()));
        }

        static void Send(HttpListenerResponse response, byte[] data)
        {
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        Reply Route(string method, string[] path, JsonObject json, string session)
        {
            IPAddress ip;
            if (method == "GET" && path[0] == "region" && path.Length <= 2)
                return path.Length == 2 && !IPAddress.TryParse(path[1], out ip) ? Error(400, "ip_invalid") : Ok(new JsonObject { ["region"] = Region });
            switch (method + " " + string.Join("/", path))
            {
                case "GET ping": return Ok(null);
                case "POST login": return Login(Str(json, "username"), Str(json, "password"));
                case "POST login/external": return LoginExternal(Str(json, "auth"), Str(json, "ticket"));
                case "POST users": return SignUp(json);
                case "POST queue/check": return Error(404, "queue_missing");
                case "POST servers": return StartServer(Str(json, "scenario"), Str(json, "role"));
                case "POST recovery/username":
                    if (string.IsNullOrEmpty(Str(json, "username"))) return Error(400, "InvalidParams");
                    // the stand-in sends no mail
                    return FindByName(Str(json, "username")) == null ? Error(404, "AccountNotFound") : Ok(null);
            }
            Account account;
            if (method == "PUT" && path[0] == "procs" && path.Length == 2)
                return UpdateProc(path[1], json);
            if (method == "GET" && path[0] == "users" && path.Length == 3 && path[2] == "server")
            {
                // a game server asks where a player's friend plays
                account = m_Accounts.Find(a => a.Id == path[1]);
                string procId;
                if (account == null) return Error(404, "user_missing");
                return Ok(new JsonObject { ["userid"] = account.Id, ["username"] = account.Username,
                    ["server"] = m_UserProcs.TryGetValue(account.Id, out procId) ? m_Procs[procId].DeepClone() : null });
            }
            if (method == "GET" && path[0] == "sessions" && path.Length == 2)
                return m_Sessions.TryGetValue(path[1], out account) ? Ok(AccountJson(account, path[1])) : Error(404, "session_invalid");
            if (path[0] != "users" || path.Length < 2) return Error(404, "not_found");

            if (session == null || !m_Sessions.TryGetValue(session, out account) || account.Id != path[1])
                return Error(401, "session_invalid");
            switch (method + " " + string.Join("/", path, 2, Math.Min(path.Length - 2, 2)))
            {
                case "GET ": return Ok(AccountJson(account, session));
                case "PUT email":
                    var email = Str(json, "email");
                    if (string.IsNullOrEmpty(email)) return Error(400, "email_invalid");
                    if (m_Accounts.Exists(a => a != account && Same(a.Email, email))) return Error(409, "email_duplicate");
                    account.Email = email;
                    return Ok(null);
                case "POST email/verification": return Ok(null);
                case "POST uploads":
                    var id = NewId();
                    m_Uploads[id] = new Upload { Mime = Str(json, "mime") };
                    var uploadUrl = Url + "/uploads/" + id;
                    return Ok(new JsonObject { ["upload_url"] = uploadUrl, ["finish_url"] = uploadUrl + "/finish", ["download_url"] = uploadUrl, ["uploadid"] = id });
                case "GET characters": return Ok(new JsonObject { ["characters"] = new JsonArray(account.Characters.Values.Select(c => c.DeepClone()).ToArray()) });
                case "GET items": return Ok(new JsonObject { ["items"] = account.Items.DeepClone() });
                case "POST items":
                    if (string.IsNullOrEmpty(Str(json, "itemid"))) return Error(400, "InvalidParams");
                    account.Items.Add(json.DeepClone());
                    return Ok(null);
            }
            if (path.Length == 4 && path[2] == "characters" && method == "PUT")
            {
                account.Characters[path[3]] = json.DeepClone();
                return Ok(null);
            }
            if (path.Length == 4 && path[2] == "characters" && method == "DELETE")
                return account.Characters.Remove(path[3]) ? Ok(null) : Error(404, "character_missing");
            if (path.Length == 5 && path[2] == "payments" && method == "POST") return Error(402, "unpaid");
            return Error(404, "not_found");
        }

        /// <summary>A game server tells of itself and of the users it holds now: they play there, and those it
        /// listed before and lists no more play nowhere (unless another server has listed them since).</summary>
        Reply UpdateProc(string procId, JsonObject proc)
        {
            proc["procid"] = procId;
            m_Procs[procId] = proc;
            foreach (var user in m_UserProcs.Where(user => user.Value == procId).ToList())
                m_UserProcs.Remove(user.Key);
            foreach (var user in proc["users"] as JsonArray ?? new JsonArray())
                m_UserProcs[(string)user] = procId;
            // a listed nexus server (this machine's, at its port) holds the players it told of
            int players = (int?)proc["playersconnected"] ?? 0;
            foreach (var nexus in m_Nexus.Where(nexus => Port(nexus) == Port(proc)))
            {
                nexus["playersconnected"] = players;
                nexus["playersconnectedorinfamily"] = players;
            }
            return Ok(null);
        }

        /// <summary>The port of a server's first address ("127.0.0.1:7778").</summary>
        static string Port(JsonNode server)
        {
            var ips = server["ips"] as JsonArray;
            return ips == null || ips.Count == 0 ? null : ((string)ips[0]).Split(':').Last();
        }

        /// <summary>A game server asks for a server of the scenario in the role: the stand-in starts none, it names
        /// one listed for them (for the nexus role, a nexus server), else answers server_missing.</summary>
        Reply StartServer(string scenario, string role)
        {
            var server = role == "nexus" ? m_Nexus.FirstOrDefault()
                : m_Servers.FirstOrDefault(s => (string)s["scenario"] == scenario && (string)s["role"] == role);
            return server == null ? Error(404, "server_missing") : Ok(server.DeepClone());
        }

        Reply Login(string username, string password)
        {
            var account = FindByName(username);
            if (account == null) return Error(404, "user_missing");
            if (account.Password != password) return Error(401, "password_wrong");
            return SignIn(account);
        }

        Reply LoginExternal(string auth, string ticket)
        {
            if (auth != SteamAuth) return Error(400, "auth_unknown");
            ulong steamId;
            if (!ReadSteamTicket(ticket, out steamId)) return Error(401, "steam_auth_failed");
            var account = m_Accounts.Find(a => a.SteamId == steamId);
            if (account == null) return Error(404, "user_missing");
            return SignIn(account);
        }

        Reply SignUp(JsonObject json)
        {
            string username = Str(json, "username"), password = Str(json, "password"), email = Str(json, "email");
            string auth = Str(json, "auth"), ticket = Str(json, "ticket");
            if (string.IsNullOrEmpty(username)) return Error(400, "username_invalid");
            if (string.IsNullOrEmpty(password)) return Error(400, "password_invalid");
            if (FindByName(username) != null) return Error(409, "username_duplicate");
            if (!string.IsNullOrEmpty(email) && m_Accounts.Exists(a => Same(a.Email, email))) return Error(409, "email_duplicate");
            ulong steamId = 0;
            if (auth != null)
            {
                if (auth != SteamAuth) return Error(400, "auth_unknown");
                if (!ReadSteamTicket(ticket, out steamId)) return Error(401, "steam_auth_failed");
                if (m_Accounts.Exists(a => a.SteamId == steamId)) return Error(409, "steamid_duplicate");
            }
            var account = new Account
            {
                Id = NewUserId(),
                Username = username,
                Normname = username.ToLowerInvariant(),
                Email = email,
                Password = password,
                SteamId = steamId,
            };
            m_Accounts.Add(account);
            HandOnGivenItems();
            return SignIn(account);
        }

        Reply SignIn(Account account)
        {
            var session = NewId();
            m_Sessions[session] = account;
            return Ok(new JsonObject { ["account"] = AccountJson(account, session) });
        }

        JsonObject AccountJson(Account account, string session)
        {
            return new JsonObject
            {
                ["userid"] = account.Id,
                ["username"] = account.Username,
                ["normname"] = account.Normname,
                ["email"] = account.Email,
                ["sessionticket"] = session,
                ["steamid"] = account.SteamId == 0 ? null : account.SteamId.ToString(CultureInfo.InvariantCulture),
                ["nexusservers"] = m_Nexus.DeepClone(),
            };
        }

        /// <summary>The game's Steam ticket is the ticket's bytes in hex, "_", the app id; only the Steam stand-in's tickets read.</summary>
        static bool ReadSteamTicket(string ticket, out ulong steamId)
        {
            steamId = 0;
            if (string.IsNullOrEmpty(ticket)) return false;
            byte[] bytes;
            try { bytes = Convert.FromHexString(ticket.Split('_')[0]); }
            catch (FormatException) { return false; }
            return SteamStandIn.TryReadTicket(bytes, out steamId);
        }

        int AnswerUpload(string method, string[] path, byte[] body, string contentType, out byte[] data, out string mime)
        {
            data = null;
            mime = null;
            Upload upload;
            if (!m_Uploads.TryGetValue(path.Length > 1 ? path[1] : "", out upload)) return 404;
            if (method == "PUT" && path.Length == 2)
            {
                upload.Data = body;
                if (contentType != null) upload.Mime = contentType;
                return 200;
            }
            if (method == "POST" && path.Length == 3 && path[2] == "finish")
            {
                if (upload.Data == null) return 409;
                upload.Finished = true;
                return 200;
            }
            if (method == "GET" && path.Length == 2 && upload.Finished)
            {
                data = upload.Data;
                mime = upload.Mime;
                return 200;
            }
            return 404;
        }

        Account FindByName(string username)
        {
            if (string.IsNullOrEmpty(username)) return null;
            var normname = username.ToLowerInvariant();
            return m_Accounts.Find(a => a.Normname == normname);
        }

        static bool Same(string a, string b) { return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        static string Str(JsonObject json, string key)
        {
            JsonNode node;
            string value;
            return json.TryGetPropertyValue(key, out node) && node is JsonValue && ((JsonValue)node).TryGetValue(out value) ? value : null;
        }

        static Reply Ok(JsonNode body) { return new Reply(200, body); }
        static Reply Error(int status, string code) { return new Reply(status, new JsonObject { ["errors"] = new JsonArray(code) }); }

        static string NewId() { return Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(); }

        /// <summary>A user id as the game reads it: 16 bytes, the first saying User (2), in base64 without padding.</summary>
        static string NewUserId()
        {
            var bytes = RandomNumberGenerator.GetBytes(16);
            bytes[0] = 2;
            return Convert.ToBase64String(bytes).TrimEnd('=');
        }
    }
}
