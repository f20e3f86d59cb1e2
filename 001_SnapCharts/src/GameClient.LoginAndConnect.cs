/*
 * Takes the client from login through choosing a server and connecting to it, and feeds the
 * per-second performance and memory charts. Login runs through m_loginStateMachine, whose exit
 * callback picks a target server; an existing session skips straight to that step. The target is
 * either already set in m_connectingToServer, a nexus picked from the account's list, one the
 * player chooses in the selection dialog, or one found by AuthenticatedFindNexusAndJoinIt, which
 * polls with growing delays until CheckForLongNexusConnection times out and shows an error.
 * AuthenticatedConnectToServerInField starts the peer and hooks its events; OnConnectToServer then
 * sets up the session, while OnConnectionToServerFailed retries with exponential backoff or falls
 * back to polling. These methods share m_connectingToServer, m_numConnectionAttempts, the
 * m_findingNexus fields, KnownNexusList and serverConnectErrorCountMap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Copper;
using DarkConfig;
using Allera;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.Profiling;

public partial class GameClient : GameBase
{
    /// <summary>
    /// The states before PlayingGame come in the order the client passes them on its way into a
    /// game; OnPlaneSelectionExitedImpl compares against PlayingGame.
    /// </summary>
    public enum ClientUIStateEnum
    {
        None,
        Initial,
        HomeScreen,
        LoggingIn,
        JoiningServer,
        EarlyAccessMessage,
        WaitingForAnyInput,
        EventsAndNews,
        FirstPlaneChoice,
        CharacterSelection,
        AutoCreatingAndSelectingPlane,
        InitialTutorialDung,
        PlayingGame,
        StaringAtDeathLocation,
        AskToReturnToNexus,
        EnteringPortal
    }

    /// <summary>
    /// Reports a performance period only when the "perfMeasure" switch is enabled, only once
    /// numMeasurementsSent has reached 4 (the first three calls are counted but dropped), and only
    /// while the state is PlayingGame.
    /// </summary>
    private void OnPerfMeasure(PerfView perfView)
    {
        if (scribing == null) { return; }   // Bad things happen during exit, plus, who cares?
        if (SBConfig.Instance.knownAllocs.IsEnabled("perfMeasure") == false) { return; }
        numMeasurementsSent++;
        if (numMeasurementsSent < 4 || ClientUIState != ClientUIStateEnum.PlayingGame) { return; }

        // Frames per second for the period, rounded; for example 45 frames over 0.5 s gives 90,
        // which is above 80 and is not tracked.
        int framesPerSecond = Mathf.RoundToInt(perfView.framesInPeriod / perfView.periodDuration);
        // At 80 fps or below, the period is sent with the worst frame, the last frame, update and
        // graphics times, the known unit count and the raw frame list.
        if (framesPerSecond <= 80)
        {
            float worstFrameInPeriod = perfView.worstFrameInPeriod;
            scribing.TrackClientPerformance(perfView.periodDuration, framesPerSecond, worstFrameInPeriod,
                PerfMonitor.Instance.lastFrameTime, PerfMonitor.Instance.lastUpdateTime, PerfMonitor.Instance.lastGraphicsTime,
                EntHand._knownUnits.Count, perfView.allFramesInPeriod);
        }
        else if (Application.isEditor == false)
        {
            // Builds a comma-separated list of at most 700 frame times.
            var sb = new StringBuilder();
            var count = Math.Min(700, perfView.allFramesInPeriod.Count);
            for (var i = 0; i < count; i++)
            {
                // Seconds become whole milliseconds by truncation, so 0.0167 s is written as 16.
                sb.Append((int) (perfView.allFramesInPeriod[i]*1000f));
                if (i < perfView.allFramesInPeriod.Count - 1)
                {
                    sb.Append(",");
                }
            }
        }
    }

    /// <summary>
    /// FindObjectOfType runs again every second while no chart exists, and stops once one is found
    /// and cached.
    /// </summary>
    private void OnSecond(PerfView perfView)
    {
        if (GlobalConfig.doesRender == false) { return; }

        if (m_updateTimeChart == null)
        {
            m_updateTimeChart = FindObjectOfType<SnapCharts.UpdateTimeChart>();
        }
        if (m_updateTimeChart != null)
        {
            m_updateTimeChart.OnSecondTickedOver(perfView.framesInPeriod, perfView.worstFrameInPeriod);
        }
        if (PlayerHud.Instance != null &&
            PlayerHud.Instance.memoryChart != null)
        {
            // Converts bytes to MiB (1048576 = 1024 × 1024); for example 52428800 bytes becomes
            // 50.
            float monoMem_mb = (Profiler.GetMonoUsedSizeLong() / 1048576f);
            PlayerHud.Instance.memoryChart.AcceptMeasurement(Time.realtimeSinceStartup, monoMem_mb);
        }
    }

    /// <summary>
    /// Leaves m_connectingToServer as it is, so a server set earlier is still used instead of a
    /// nexus.
    /// </summary>
    public void LoginAndThenJoinNexus()
    {
        LoginToBackendThenJoinServerInField();
    }

    private void LoginToBackendThenJoinServerInField()
    {
        SetClientUIState(ClientUIStateEnum.LoggingIn);
        // Restarts the nexus timeout clock, so CheckForLongNexusConnection measures from this
        // login and reports a generic error until a server list arrives.
        m_findingNexusSince = Time.time;
        m_findingNexusGotResponse = false;

        // An existing session skips the login flow and connects directly with the server already
        // set, or polls for a nexus when none is set.
        if (Persist.IsConnected())
        {
            Jot.Out("Skipping login since we're already logged in with " + Persist.GetSessionTicket());
            if (m_connectingToServer == null)
            {
                AuthenticatedFindNexusAndJoinIt("status_connecting_nexus");
                return;
            }
            AuthenticatedConnectToServerInField();
            return;
        }

        // Runs when the login flow ends successfully. It records the session, then connects to the
        // target that is already set, or picks a nexus from the returned list, or falls back to
        // polling.
        Action<string, string, GeneralID, List<ServerHost>> onSuccess = (sessionTicket, username, accountId, servers) =>
        {
            PlayerHud.Instance.ShowLoginQueueInfo(false, null);
            Persist.OnLoginOrRegister(sessionTicket, username, accountId);
            var needToSelectServer = (m_connectingToServer == null);
            if (needToSelectServer)
            {
                if (servers != null && servers.Count > 0)
                {
                    SetKnownNexusList(servers);
                    // Without fallback this returns only the saved preferred nexus or, on the
                    // first connection, the single matching one; anything else opens the selection
                    // dialog.
                    var nexus = PickPreferredNexus(servers, false);
                    if (nexus == null)
                    {
                        if (PlayerHud.Instance != null)
                        {
                            PlayerHud.Instance.OpenNexusSelection(nex =>
                            {
                                if (nex != null)
                                {
                                    Jot.Out("Connecting to selected nexus", nex);
                                    m_connectingToServer = nex.ToRegisteredHost();
                                    m_findingNexusSince = Time.time;
                                    // Marking a response as received makes a later timeout explain
                                    // itself from KnownNexusList instead of showing the generic
                                    // error.
                                    m_findingNexusGotResponse = true;
                                    PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Nexus);
                                    AuthenticatedConnectToServerInField();
                                }
                                else
                                {
                                    Jot.Out("Nexus selection failed, so polling");
                                    AuthenticatedFindNexusAndJoinIt("status_connecting_nexus");
                                }
                            }, true);
                        }
                        else
                        {
                            Jot.Out("No valid servers found after login, polling");
                            AuthenticatedFindNexusAndJoinIt("status_connecting_nexus");
                        }
                    }
                    else
                    {
                        Jot.Out("Login Server", nexus);
                        m_connectingToServer = nexus.ToRegisteredHost();
                        PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Nexus);
                        AuthenticatedConnectToServerInField();
                    }
                }
                else
                {
                    Jot.Out("No servers found after login, polling");
                    AuthenticatedFindNexusAndJoinIt("status_connecting_nexus");
                }
            }
            else
            {
                AuthenticatedConnectToServerInField();
            }
        };

        // Setting the delegates to null before adding drops handlers left from earlier logins, so
        // onSuccess and the queue handler each run once per login.
        m_loginStateMachine.ExitFlowCallback = null;
        m_loginStateMachine.ExitFlowCallback += onSuccess;
        m_loginStateMachine.LoginQueueUpdate = null;
        m_loginStateMachine.LoginQueueUpdate += OnLoginQueueUpdate;
        m_loginStateMachine.StartLogin();

        PlayerHud.Instance.ShowLogo(true);
    }

    /// <summary>
    /// A null token means the queue no longer applies, so the queue info is hidden.
    /// </summary>
    private void OnLoginQueueUpdate(QueueToken token)
    {
        if (token != null)
        {
            PlayerHud.Instance.ShowLoginQueueInfo(true, token);
        }
        else
        {
            PlayerHud.Instance.ShowLoginQueueInfo(false, null);
        }
    }

    /// <summary>
    /// With the target cleared, a pending ReconnectNow returns without connecting, and the attempt
    /// count restarts at zero for the next server.
    /// </summary>
    private void ClearConnectionAttempt()
    {
        Jot.Out("Connection Attempt Cleared");
        m_connectingToServer = null;
        m_numConnectionAttempts = 0;
        
        PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.None);
    }

    /// <summary>
    /// Delay in seconds is 1.2 to the power of the attempt number, clamped to 0.2–20; attempt 1
    /// waits 1.2 s, attempt 4 about 2.07 s, and from attempt 17 (about 22.2) it is capped at 20.
    /// </summary>
    private float GetExponentialBackoff(int attemptNum)
    {
        return Mathf.Clamp(Mathf.Pow(1.2f, attemptNum), 0.2f, 20f);
    }

    public void LoginAndThenJoinServer(ServerHost sh)
    {
        LoginThenJoinServer(sh.ToRegisteredHost());
    }

    public void LoginThenJoinServer(RegisteredHost host)
    {
        // A request made while a login is in progress is ignored rather than queued.
        if (ClientUIState == ClientUIStateEnum.LoggingIn)
        {
            Jot.Out("Logging in already, can't join server", host);
            return;
        }

        Jot.Out("LoginThenJoinServer ", host);

        m_connectingToServer = host;
        // The "nexus" tag only chooses the loading image here; OnConnectionToServerFailed checks
        // the same tag to decide on unlimited retries.
        var isNexus = (m_connectingToServer != null && m_connectingToServer.tags.Contains("nexus"));
        PlayerHud.Instance.JoiningServerUI.SetLoadingImage(isNexus ? LoadingImageEnum.Nexus : LoadingImageEnum.Anywhere);
        LoginToBackendThenJoinServerInField();
    }

    public void LoginThenJoinLocalServer(int port)
    {
        Jot.Out("LoginThenJoinLocalServer");

        var endpoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);
        var registeredHost = new RegisteredHost { hostName = "localhost", version = EntityHandler.gameProtocolVersion, Id = PeerId.FromString("1")};
        registeredHost.endpoints.Add(endpoint.ToString());

        LoginThenJoinServer(registeredHost);
    }

    /// <summary>
    /// Called after a backoff delay. The subtitle shows attempt count + 1 because the count has
    /// already been raised by each earlier start. It does nothing if a peer is already connected or
    /// the target was cleared in the meantime.
    /// </summary>
    private void ReconnectNow()
    {
        PlayerHud.Instance.JoiningServerUI.Show();
        PlayerHud.Instance.JoiningServerUI.SetText("status_reconnecting", string.Format(TextMachine.GetUI("status_reconnecting_subtitle"), m_numConnectionAttempts + 1));

        if ((LocalPeer != null) && (LocalPeer.IsConnected)) { return; }
        if (m_connectingToServer == null)
        {
            return;
        }

        AuthenticatedConnectToServerInField();
    }

    /// <summary>
    /// Needs a target with at least one endpoint; otherwise it returns without scheduling a retry
    /// and the UI stays in its current state. The peer must be started before the listeners and
    /// dispatch are set up, since those use LocalPeer. The attempt counter raised here drives the
    /// backoff and the failure limit.
    /// </summary>
    private void AuthenticatedConnectToServerInField()
    {
        Jot.Out("Connecting to server ", m_connectingToServer);

        if (m_connectingToServer == null)
        {
            Jot.Out("Null server, not connecting right now");
            return;
        }
        if (m_connectingToServer.endpoints == null || m_connectingToServer.endpoints.Count == 0)
        {
            Jot.Out("No ips for this server, not connecting right now");
            return;
        }

        LocalPeer = Peer.StartClient(EntHand.NetConfig, m_connectingToServer);
        m_numConnectionAttempts++;
        SetupClientListeners();
        EntHand.SetupDispatch(this);
        EntHand.SetupMessageLogging();
        EntHand.CreateNetTrafficLog("net_pureclient.txt");
        PostLoginInit();
        EndClientUIState(ClientUIStateEnum.LoggingIn);
    }

    public void SetupClientListeners()
    {
        // Each StartClient gives a new LocalPeer, so these handlers are attached to the peer of
        // the current attempt.
        LocalPeer.OnConnected += OnConnectToServer;
        LocalPeer.OnDisconnected += OnDisconnectFromServer;
        LocalPeer.OnConnectionFailed += OnConnectionToServerFailed;
    }

    private void OnConnectToServer(PeerId serverId)
    {
        if (LocalPeer == null)
        {
            // Bail if we've disconnected already.
            return;
        }

        // Stops the nexus timeout clock and resets this server's error count, so
        // PickPreferredNexus no longer ranks it down.
        m_lastConnectedServer = m_connectingToServer;
        m_findingNexusSince = null;
        m_findingNexusGotResponse = false;
        // After the first successful connection, PickPreferredNexus stops using its single-match
        // rule and uses the saved preference.
        m_isFirstPreferredNexusConnection = false;

        serverConnectErrorCountMap[m_lastConnectedServer.Id] = 0;
        
        Jot.Out("Client joined server", serverId, "local", LocalPeer.Id);

        ConnectionJudge = new ConnectionJudge(LocalPeer, serverId);

        ConnectionJudge.pingChart = PlayerHud.Instance.pingChart;
        ConnectionJudge.bandwidthChart = PlayerHud.Instance.bandwidthChart;
        ConnectionJudge.dropsChart = PlayerHud.Instance.dropsChart;
        ConnectionJudge.resendsChart = PlayerHud.Instance.resendsChart;
        ConnectionJudge.msgRecvChart = PlayerHud.Instance.msgRecvChart;

        PlayerHud.Instance.pingChart.enabled = true;
        // Removing by name before adding keeps reconnects from stacking several update tasks; the
        // task runs every 0.25 s and checks for null because the judge can be replaced.
        InfrequentTasks.RemoveByName("connectionJudge.Update");
        InfrequentTasks.Add("connectionJudge.Update", 0.25f, f =>
        {
            if (ConnectionJudge != null)
            {
                ConnectionJudge.Update();
            }
        });

        PlayerDir.RegisterServerPeer(serverId);
        var playerId = LocalPeer.Id;
        PlayerDir.RegisterPlayer(playerId);

        SetupChatManager(Persist.GetUsername());

        AuthenticatePlayerToServer();

        // In the editor as a pure client, sends "/serverperf" after 6 s, but only if the same peer
        // is still connected then.
        if (Application.isEditor && IsPureClient)
        {
            this.Delay(6f, () =>
            {
                if (LocalPeer == null || LocalPeer.IsConnected == false)
                {
                    return;
                }
                LocalPeer.SendToServer(ChannelIndex.BaseReliable,
                    GeneratedDispatcher.Pack_SlashCommand(new List<string> { "/serverperf" }));
            });
        }

        PhantasmBinding.SetCommonServerFields(GameServer.Instance);

        if (clientEventManager != null)
        {
            clientEventManager.Clear();
        }

        //Add client viewpoint at origin until we find out where the local should be (in Account.CurrentDungeon)
        EntHand.Viewpoints.Clear();
        EntHand.Viewpoints.Add(this.EntHand, serverId, Vector3.zero, 1000);

        // Map info is cleared for the new server, and the input timer restarts from the moment of
        // connection.
        clientMapInfo = null;
        lastTimeSawInput = Time.time;
    }

    /// <summary>
    /// Counts the failure for this server, then retries after a backoff if the target is a nexus or
    /// fewer than 4 attempts were made, and the server has fewer than 4 errors. For example, a
    /// non-nexus server failing a third time has 3 attempts and 3 errors and retries after about
    /// 1.73 s; on the fourth failure its error count reaches 4 and the client polls for a nexus
    /// instead.
    /// </summary>
    private void OnConnectionToServerFailed()
    {
        Jot.Out("Can't connect to server, restarting");
        NetworkProblemReporter.Report(m_connectingToServer, "failed to connect to game server", true);
        // errors is the count IncValue returns after adding one for this server id, or 0 when
        // there is no target.
        var errors = (m_connectingToServer == null) ? 0 : serverConnectErrorCountMap.IncValue(m_connectingToServer.Id, 1);
        ResetConnectionState();
        int MAX_CONNECT_ERRORS = 4;

        if ((m_connectingToServer != null) && (m_connectingToServer.tags.Contains("nexus") || m_numConnectionAttempts < MAX_CONNECT_ERRORS))
        {
            if (errors < MAX_CONNECT_ERRORS)
            {
                SetClientUIState(ClientUIStateEnum.LoggingIn);
                Jot.Out("Waiting ", GetExponentialBackoff(m_numConnectionAttempts), "before retrying");
                this.Delay(GetExponentialBackoff(m_numConnectionAttempts), ReconnectNow);
                return;
            }
        }

        // When no retry is made, only peers in the Client role fall back to polling; others stop
        // here.
        if (EntHand.gameConfig.peerRole == PeerRole.Client)
        {
            AuthenticatedFindNexusAndJoinIt("status_connecting_nexus");
        }
    }

    /// <summary>
    /// The key includes the username, so each account on the machine keeps its own preferred nexus.
    /// </summary>
    private string GetNexusPrefKey()
    {
        return string.Format("{0}_nexus_procid", Persist.GetUsername());
    }

    private void SetKnownNexusList(List<ServerHost> list)
    {
        KnownNexusList.Clear();
        KnownNexusList.AddRange(list);
        // Marking a response here lets a timeout show a cause based on the list instead of the
        // generic error.
        m_findingNexusGotResponse = true;
    }

    /// <summary>
    /// Calls onCompleted(false) if the request faults or the account has no nexus list, and true
    /// after replacing KnownNexusList; an empty list counts as success here, while polling treats
    /// it as a retry.
    /// </summary>
    public void RefreshNexusList(Action<bool> onCompleted = null)
    {
		var task = Persist.backendClient.GetSelf();

		task.OnComplete += t =>
		{
			if (task.IsFaulted)
			{
			    if (onCompleted != null)
			    {
			        onCompleted(false);
			    }
				return;
			}
			Account account = task.Result;
		    if (account.NexusServers == null)
		    {
		        if (onCompleted != null)
		        {
		            onCompleted(false);
		        }
		        return;
		    }
		    SetKnownNexusList(account.NexusServers);
		    if (onCompleted != null)
		    {
		        onCompleted(true);
		    }
		};
    }

    /// <summary>
    /// Keeps only nexuses that are ready and not closing, have IPs and whose protocol hash matches.
    /// It then returns, in order: the single match on the first connection, the saved preferred
    /// procId, or, when fallback is allowed, the best candidate.
    /// </summary>
    private ServerHost PickPreferredNexus(List<ServerHost> nexusList, bool fallbackToBestOption = true)
    {
        var prefKey = GetNexusPrefKey();
        var prefProcId = PlayerPrefsCache.Instance.GetString(prefKey, null);

        // The protocol check compares string hash codes, not the strings, so equal hashes count as
        // a match.
        var protocolHash = EntityHandler.gameProtocolVersion.GetHashCode();

        var matching = nexusList.Where(
            it => it.isReadyAndNotClosing && it.ips != null && it.ips.Length > 0 && it.protocolVersion.GetHashCode() == protocolHash
        );

        // On the first connection only one clear candidate is accepted and the saved preference is
        // ignored; the flag is cleared even when null is returned.
        if (m_isFirstPreferredNexusConnection)
        {
            m_isFirstPreferredNexusConnection = false;
            if (matching.Count() == 1)
            {
                return matching.FirstOrDefault();
            }
            return null;
        }

        foreach (var nexus in matching)
        {
            if (nexus.procId == prefProcId)
            {
                return nexus;
            }
        }

        if (!fallbackToBestOption)
        {
            return null;
        }

        // Only servers under 80% full qualify: 79 of 100 gives 7900 < 8000 and passes, while 80 of
        // 100 fails. Each recorded error costs 100 points, so a server with 50 players and no
        // errors (50) beats one with 70 players and one error (-30).
        var best = matching.Where(it => (it.playersConnected * 100 < it.playersMax * 80)).OrderByDescending(
            it => it.playersConnected - serverConnectErrorCountMap.GetDefault(it.peerId, 0) * 100
            ).FirstOrDefault();

        // If every match is 80% full or more, the first match is used; the result is null only
        // when nothing matched.
        return best ?? matching.FirstOrDefault();
    }

    public int GetServerConnectionErrors(ServerHost nexus)
    {
        // Looked up by peerId, with 0 for a server that has no recorded errors.
        return serverConnectErrorCountMap.GetDefault(nexus.peerId, 0);
    }
    public string GetPreferredNexusProcId()
    {
        var prefKey = GetNexusPrefKey();
        return PlayerPrefsCache.Instance.GetString(prefKey, null);
    }
    public void SetPreferredNexusProcId(string procId)
    {
        var prefKey = GetNexusPrefKey();
        Jot.Out("Set preferred nexus to", procId);
        PlayerPrefsCache.Instance.SetString(prefKey, procId);
    }

    /// <summary>
    /// The first call with no clock running starts it and returns false. Once nexusConnectTimeout
    /// has passed it shows an error, clears the attempt and returns true. The clock is not reset
    /// after that, so later calls keep returning true until a login or a connection resets it.
    /// </summary>
    private bool CheckForLongNexusConnection()
    {
        if (!m_findingNexusSince.HasValue)
        {
            m_findingNexusSince = Time.time;
            m_findingNexusGotResponse = false;
            return false;
        }

        if (m_findingNexusSince.Value + globals.nexusConnectTimeout < Time.time)
        {
            string uiText;
            // No list, or an empty one, gives the generic failure.
            if (!m_findingNexusGotResponse || KnownNexusList == null || KnownNexusList.Count <= 0)
            {
                uiText = "error_dialog_lnc00";
                // generic failure
            }
            else
            {
                // Counts ready nexuses, tracks the greatest protocol version among them by string
                // comparison, and notes whether any ready one runs exactly the client's version.
                int numGreenNexuses = 0;
                string newestVersion = null;
                var clientVersionIsReady = false;
                var clientVersion = EntityHandler.gameProtocolVersion;
                foreach (var nex in KnownNexusList)
                {
                    if (nex.isReady)
                    {
                        numGreenNexuses++;
                        if (newestVersion == null || newestVersion.CompareTo(nex.protocolVersion) < 0)
                        {
                            newestVersion = nex.protocolVersion;
                        }
                        if (nex.protocolVersion == clientVersion)
                        {
                            clientVersionIsReady = true;
                        }
                    }
                }

                // The order of these checks matters: a ready nexus with the client's version means
                // the failure was elsewhere, so it comes before the version-mismatch messages.
                if (clientVersionIsReady)
                {
                    uiText = "error_dialog_lnc04";
                    // something boring, but generic, logging error, which a dev could find in the logs
                }
                else if (numGreenNexuses <= 0)
                {
                    uiText = "error_dialog_lnc01";
                    // no green nexus were found
                }
                else if (clientVersion.CompareTo(newestVersion) < 0)
                {
                    uiText = "error_dialog_lnc02";
                    // your version is too old (we might actually need another version called "playable" which is probably pretty close
                }
                else
                {
                    uiText = "error_dialog_lnc03";
                    // your client version is too new (or just a goofy edge case due to us having to give out ips instead of a url or otherwise pick a server)
                }
            }
            Jot.Out("No valid nexus server found", uiText, TextMachine.GetUI(uiText));
            PlayerHud.Instance.ShowErrorDialog(uiText, null);
            ClearConnectionAttempt();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Each failed poll reschedules itself with the delay × 1.5 plus up to 0.1 s of random jitter:
    /// 0.5 s, then about 0.75–0.85 s, then about 1.1–1.3 s. This goes on until a nexus is joined or
    /// CheckForLongNexusConnection reports a timeout.
    /// </summary>
    public void AuthenticatedFindNexusAndJoinIt(string uiText = "status_connecting_nexus", float delay = 0.5f)
    {
        if (CheckForLongNexusConnection())
        {
            return;
        }

        SetClientUIState(ClientUIStateEnum.LoggingIn);
        Jot.Out("Authenticated Find nexus with delay", delay);
        PlayerHud.Instance.JoiningServerUI.Show();
        PlayerHud.Instance.JoiningServerUI.SetText(uiText);
        PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Nexus);

        var api = Persist.backendClient;
        var task = api.GetSelf();

        task.OnComplete += t =>
        {
            // The completed task is cast back to UTask<Account> to reach its fault and result.
            var result = t as UTask<Account>;

            // Won't be able to get back until we're logged in.
            if (result.IsFaulted)
            {
                // Not sure how we get here, but apparently it's possible.
                // If we're told to retry, do so, so this doesn't hang.
                Jot.Out("Faulted when trying to find nexus", result.Fault);
                if (CheckForLongNexusConnection())
                {
                    return;
                }
                this.Delay(delay, () => AuthenticatedFindNexusAndJoinIt(uiText, delay * 1.5f + UnityEngine.Random.value * 0.1f));

                return;
            }
            Account a = result.Result;
            if (a.NexusServers == null || a.NexusServers.Count == 0)
            {
                if (CheckForLongNexusConnection())
                {
                    return;
                }
                this.Delay(delay, () => AuthenticatedFindNexusAndJoinIt(uiText, delay * 1.5f + UnityEngine.Random.value * 0.1f));
                return;
            }

            SetKnownNexusList(a.NexusServers);

            // No fallback, so a list with no preferred or single match goes to the player's choice
            // instead of an automatic pick.
            var nexus = PickPreferredNexus(a.NexusServers, false);
            if (nexus == null)
            {
                if (PlayerHud.Instance != null)
                {
                    PlayerHud.Instance.OpenNexusSelection(nex =>
                    {
                        if (nex != null)
                        {
                            Jot.Out("Connecting to selected nexus", nex);
                            m_connectingToServer = nex.ToRegisteredHost();
                            // Restarts the timeout clock for the chosen nexus, so the time spent
                            // in the dialog does not count against the connection.
                            m_findingNexusSince = Time.time;
                            m_findingNexusGotResponse = true;
                            PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Nexus);
                            AuthenticatedConnectToServerInField();
                        }
                        else
                        {
                            if (CheckForLongNexusConnection())
                            {
                                return;
                            }
                            this.Delay(delay, () => AuthenticatedFindNexusAndJoinIt(uiText, delay * 1.5f + UnityEngine.Random.value * 0.1f));
                        }
                    }, true);
                    // From here the dialog callback decides the next step: connecting to the
                    // choice or polling again.
                    return;
                }
                else
                {
                    if (CheckForLongNexusConnection())
                    {
                        return;
                    }
                    this.Delay(delay, () => AuthenticatedFindNexusAndJoinIt(uiText, delay * 1.5f + UnityEngine.Random.value * 0.1f));
                    return;
                }
            }
            else
            {
                Jot.Out("Polled and found server", nexus);
                m_connectingToServer = nexus.ToRegisteredHost();
                PlayerHud.Instance.JoiningServerUI.SetLoadingImage(LoadingImageEnum.Nexus);
                AuthenticatedConnectToServerInField();
            }
        };
    }

    private void ServerHandshakeComplete()
    {
    }
}
