/*
 * Drives the game client once per frame and handles the requests that frame work triggers. Update
 * handles, in a fixed order, input, idle kicks and recalls, camera zoom and music, local player
 * death, screens for each UI state, gif capture, spectator flight and the expiry of landmark
 * pings. FixedUpdate and LateUpdate pass fixed-step time to the entity handler and, under
 * autopilot, hold the frame rate. EndClientUIState moves the login-to-play UI sequence forward.
 * Unit ids that _lookupUnit cannot resolve are queued, sent to the server by UpdateUnknownUnits in
 * batches of four, and then held as pending for about three seconds.
 */
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Copper;
using Rewired;
using Backend;
using VeldeNia.Common;
using CodeStage.AntiCheat.ObscuredTypes;
using Moments;
using ShortIdExtensions;

public partial class GameClient : GameBase
{
	/// <summary>
	/// Wraps the command-line flag so the EarlyAccessMessage branch can skip the any-key screen
	/// under autopilot.
	/// </summary>
	private bool IsAutopilot()
	{
		return CommandLine.IsAutopilot;
	}

	/// <summary>
	/// The caller passes the state that is ending, not the one to enter, and any state with no case
	/// here is ignored. The normal path runs LoggingIn, JoiningServer, EarlyAccessMessage, then
	/// FirstPlaneChoice, WaitingForAnyInput or EventsAndNews, and EventsAndNews then leads to
	/// CharacterSelection.
	/// </summary>
	public void EndClientUIState(ClientUIStateEnum endState)
	{
		Jot.Out("EndClientUIState", endState);

		switch (endState)
		{
			case ClientUIStateEnum.LoggingIn:
				SetClientUIState(ClientUIStateEnum.JoiningServer);
				break;
			case ClientUIStateEnum.JoiningServer:
				ServerHandshakeComplete();
				SetClientUIState(ClientUIStateEnum.EarlyAccessMessage);
				break;
			case ClientUIStateEnum.EarlyAccessMessage:
				var tutorialPossible = IsInitialTutorialPossible(false, false);
				if ( tutorialPossible )
				{
					// Counts the redirect and marks news as already shown for this session before
					// going to the first plane choice.
					numberOfTutorialRedirects++;
					s_hasShownNewsThisSession = true;
					SetClientUIState(ClientUIStateEnum.FirstPlaneChoice);
				}
				else if ( (clientMapInfo != null) && (clientMapInfo.isStartingInAnyKeyScreen) && (!IsAutopilot()) )
                {
					// The any-key screen is used only when map info exists, asks for it, and
					// autopilot is off.
					SetClientUIState(ClientUIStateEnum.WaitingForAnyInput);
				}
				else
                {
					SetClientUIState(ClientUIStateEnum.EventsAndNews);
				}
				break;
			case ClientUIStateEnum.StaringAtDeathLocation:
				if (LocalPeer != null)
				{
					// Asks the server to remove the viewport unit before a respawn path is picked;
					// with no local peer this step is skipped.
					LocalPeer.SendToServer( ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRemoveViewportUnit() );
				}
				// Blacks out the camera at once (duration 0) before the next UI state starts.
				DoCameraBlack(true, 0);
				// A map-defined auto-respawn plane class makes the plane selection state machine
				// create that plane; otherwise the player is asked about returning to the nexus.
				if (clientMapInfo != null && !String.IsNullOrEmpty(clientMapInfo.autoRespawnWithPlaneClassId))
				{
					var planeClass = clientMapInfo.autoRespawnWithPlaneClassId;
					m_planeSelectionStateMachine.StartAutoCreating(planeClass);
					SetClientUIState(ClientUIStateEnum.AutoCreatingAndSelectingPlane);
				}
				else
				{
					SetClientUIState(ClientUIStateEnum.AskToReturnToNexus);
				}
				break;
			case ClientUIStateEnum.EventsAndNews:
				SetClientUIState(ClientUIStateEnum.CharacterSelection);
				break;
		}
	}

	protected override void FixedUpdate()
	{
		using (AnomalyScript.Detector.Block("GameClient.FixedUpdate"))
		{
			base.FixedUpdate();
			// Entity local physics runs after the base fixed update, with the fixed timestep.
			EntHand.LocalFixedUpdate(Time.fixedDeltaTime);
		}
	}

	/// <summary>
	/// Under autopilot, sleeps away the rest of each frame's budget to fix the frame rate. With
	/// clientFPS 30 the budget is 1000/30 = 33 ms in integer math; if 20 ms passed since the last
	/// LateUpdate, it sleeps 13 ms. The stopwatch is reset before the sleep and started after it,
	/// so the sleep is not counted in the next measurement.
	/// </summary>
	void LateUpdate()
	{
		// Does nothing until configuration is loaded.
		if (SBConfig.Instance == null)
			return;

		//Force specific framerate
		if ( CommandLine.IsAutopilot )
		{
			int timeToWait = (int)timeSinceLastLateUpdate.ElapsedMilliseconds;
			timeSinceLastLateUpdate.Reset();
			int desiredFrameTimeMS = 1000 / SBConfig.Instance.GetGlobalConfig().clientFPS;
			int diff = desiredFrameTimeMS - timeToWait;
			if ( diff > 0 )
				System.Threading.Thread.Sleep( diff );

			timeSinceLastLateUpdate.Start();
		}
	}

	/// <summary>
	/// Set when Options or Back is pressed while UI focus layers were active that frame, so the
	/// release of that press does not also toggle the options menu. A release of Options or Back
	/// clears it.
	/// </summary>
	public bool IgnoreMenuOpenInput
	{
		get { return ignoreMenuOpenInput; }
		set { ignoreMenuOpenInput = value; }
	}

	/// <summary>
	/// The order matters: base and entity updates run for every role, a pure server stops after
	/// them, and everything after the IsClient check needs a loaded level.
	/// </summary>
	protected override void Update()
    {
		using (AnomalyScript.Detector.Block("GameClient.Update"))
		{

			base.Update();
			EntHand.LocalUpdate(UnityEngine.Time.deltaTime);
			if (IsPureServer)
				return;

			float now = Time.realtimeSinceStartup;
			// Writes a UTC timestamp through Jot.Out at most once per clientTimestampPeriod
			// seconds of real time.
			if (now - lastTimestampLog >= SBConfig.Instance.GetGlobalConfig().clientTimestampPeriod)
			{
				VeldeNia.Common.Jot.Out("UTC timestamp now is", System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
				lastTimestampLog = now;
			}

			// Manage idle players
			if (InputManager.Instance.IsAnyKeyDownLastFrame)
			{
				// Any key press restarts the idle clock, so no idle checks run on frames with
				// input.
				lastTimeSawInput = Time.time;
			}
			else if (IsConnected)
			{
				switch ( ConnectedServerRole )
				{
					case ServerRole.Nexus:
					case ServerRole.Tutorial:
						{
							// Nexus and Tutorial use their own warn and kick thresholds, and going
							// past the kick time disconnects the player.
							float idleKickTime = ConnectedServerRole == ServerRole.Nexus
								? nexusIdleKickAfterSeconds
								: tutorialIdleKickAfterSeconds;

							float idleWarnTime = ConnectedServerRole == ServerRole.Nexus
								? nexusIdleWarnAfterSeconds
								: tutorialIdleWarnAfterSeconds;

							if (Time.time > lastTimeSawInput + idleKickTime)
							{
								// Resetting the idle clock on kick stops the check from firing
								// again on the next frames.
								lastTimeSawInput = Time.time;
								var hud = PlayerHud.Instance;
								hud.CloseConversation();
                                hud.ShowEarlyAccessMessage( false );
								DisconnectFromServer("Kicking idle player from game");
							}
							else if (Time.time > lastTimeSawInput + idleWarnTime && lastTimeGaveIdleWarning <= lastTimeSawInput)
							{
								// Warns once per idle stretch. With input at t=100 and a warn time
								// of 60, the warning fires after t=160 and sets
								// lastTimeGaveIdleWarning above 100, so the check fails until new
								// input moves lastTimeSawInput past it.
								lastTimeGaveIdleWarning = Time.time;
								GameClient.Instance.StartConversationWithClientTrigger("idle-warning-disconnect", false, true);
							}
							break;
						}

					case ServerRole.World:
					case ServerRole.Dungeon:
						{
							// In World and Dungeon zones an idle player is sent back to the nexus
							// rather than disconnected, with informRecalledForIdle set first.
							if (Time.time > lastTimeSawInput + combatZoneIdleKickAfterSeconds)
							{
								lastTimeSawInput = Time.time;
								informRecalledForIdle = true;
								SendPlayerToNexus();
							}
							else if (Time.time > lastTimeSawInput + combatZoneIdleWarnAfterSeconds && lastTimeGaveIdleWarning <= lastTimeSawInput)
							{
								lastTimeGaveIdleWarning = Time.time;
								GameClient.Instance.StartConversationWithClientTrigger("idle-warning-recall", false, true);
							}
						}
						break;

					default:
						// Log error
						Debug.LogWarningFormat( "Server role {0} is an unhandled idle case", ConnectedServerRole );
						Jot.Warn( "Server role", ConnectedServerRole, "is an unhandled idle case" );
						break;
				}
			}


			effectSequenceManager.Update();

			ShowInstantEffectsFromQueue();

			if (Debug.developerConsoleVisible)
			{
				// Keeps the Unity developer console hidden every frame.
				Debug.developerConsoleVisible = false;
			}
			if (playerInput.GetButtonDown(RewiredActions.System_Screenshot))
			{
				TakeScreenshot();
			}

			if (playerInput.GetButtonUp(RewiredActions.System_Options))
			{
				// The options menu toggles on button release, and only if the HUD allows the right
				// HUD, no input field takes the action, global input can be consumed and the
				// ignore flag is clear. The flag is cleared on every release either way.
				if ((PlayerHud.Instance != null) && PlayerHud.Instance.canRightHudBeEnabled
					&& (!InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.System_Options))
					&& InputManager.Instance.CheckAndConsumeGlobalInput() && !IgnoreMenuOpenInput)
				{
					PlayerHud.Instance.ToggleOptionsMenu();
				}
				IgnoreMenuOpenInput = false;
			}
			if ( playerInput.GetButtonUp(RewiredActions.UI_Menu_Back_Invariant) || playerInput.GetButtonUp(RewiredActions.UI_Menu_Back) )
			{
                IgnoreMenuOpenInput = false;
            }

			if (PlayerHud.Instance != null)
			{
				if (playerInput.GetButtonDown(RewiredActions.System_Options) || playerInput.GetButtonDown(RewiredActions.UI_Menu_Back_Invariant) || playerInput.GetButtonDown(RewiredActions.UI_Menu_Back) )
				{
					// A press that happens while UI layers are open marks the matching release to
					// be ignored.
					if (UICoreFocusManager.Instance.HadLayersThisFrame)
					{
						IgnoreMenuOpenInput = true;
					}
				}
			}



			if (chatManager != null)
			{
				chatManager.ManageInput();
			}

			if (autopilot != null)
			{
				autopilot.UpdateUI();
			}
			
			//Stuff below requires room/level be loaded
			if (!IsClient)
			{
				return;
			}

			// Runs before the camera target is set so zoom and music match the current
			// surroundings.
			UpdateCameraZoomAndMusic();

			// The camera follows the local player, and the HUD is hidden only when there is
			// neither a player unit nor a local peer.
			if (UnitScript.localPlayerUnit != null)
			{
				var camera = Camera.main;
				camera.GetComponent<CameraScript>().SetTargetEntity(UnitScript.localPlayerUnitScript);
				PlayerHud.Instance.Enable(true);
			}
			else if (LocalPeer == null)
			{
				PlayerHud.Instance.Enable(false);
			}

			
			if (UnitScript.localPlayerUnitScript != null)
			{
				UnitScript unit = UnitScript.localPlayerUnitScript;
				// Local death is handled only once the unit is both flagged to die and ready. An
				// unknown reason is replaced with Colonial, and RequestKillUnit skips units
				// already requested. A pure client also kills the unit locally at once, and the
				// server is asked to create a viewpoint unit at the death position before the
				// player record's unit is cleared.
				if (unit.IsPleaseKillMe() && unit.IsReadyForDeath())
				{
					var killInfo = unit.killInfo;
					if (killInfo.killReason == KillReason.Unknown)
					{
						killInfo = new KillInfo(KillReason.Colonial);
					}
					RequestKillUnit(unit, killInfo);

					if (IsPureClient)
					{
						EntHand.LocalKillUnit(unit.shortId, unit.gameObject, killInfo);
					}
					
					LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerCreateViewpointUnitAtPosition(unit.transform.position.XY()));
					PlayerWasKilledBy = unit.enemyTypeMostRecentlyDamagedBy;

					Instance.GetLocalPlayerRecord().ClearUnit();

					OnPlayerPlaneDied(unit.shortId, killInfo.killReason);
				}
			}

			if (ClientUIState == ClientUIStateEnum.WaitingForAnyInput)
			{
				// Any key on the any-key screen goes straight to character selection.
				if (InputManager.Instance.IsAnyKeyDownLastFrame )
					SetClientUIState(ClientUIStateEnum.CharacterSelection);
			}
			else if (ClientUIState == ClientUIStateEnum.EarlyAccessMessage)
			{
				if (InputManager.Instance.IsAnyKeyDownLastFrame)
					EndClientUIState(ClientUIStateEnum.EarlyAccessMessage);
			}
			else if (ClientUIState == ClientUIStateEnum.StaringAtDeathLocation )
			{
				var camera = Camera.main;
				var cs = camera.GetComponent<CameraScript>();
                if ( cs != null )
                {
					// Pushed one second ahead on every frame, so the camera holds its position for
					// as long as this state lasts.
					cs.holdPositionUntil = Time.time + 1;
				}
			}
			else if (ClientUIState == ClientUIStateEnum.CharacterSelection)
			{
				// Viewing the Hangar with the camera.
				foreach (var na in EntHand._knownUnits)
				{
					// Points the camera at each known Hangar and snaps to it; if there are
					// several, the last one in dictionary order wins.
					var na2 = na.Value;
					if (na2.entity != null && na2.entity as Hangar != null)
					{
						var camera = Camera.main;
						var cs = camera.GetComponent<CameraScript>();
						if (cs != null)
						{
							cs.SetTargetEntity(na2.entity);
							cs.SnapToTarget();
						}
					}
				}
			}

			// The joining-server screen is shown during JoiningServer and InitialTutorialDung,
			// with the cached pilot portrait used when the HUD has no local portrait.
			bool showJoiningServerUI = ClientUIState == ClientUIStateEnum.JoiningServer
				|| ClientUIState == ClientUIStateEnum.InitialTutorialDung;

			if (IsClient && showJoiningServerUI)
			{
				var joiningServerUI = PlayerHud.Instance.JoiningServerUI;
				joiningServerUI.Show();
				if (PlayerHud.Instance.GetLocalPortrait() != null)
				{
					joiningServerUI.ShowPortrait(PlayerHud.Instance.GetLocalPortrait());
				}
				else if (m_cachedPilotPortrait != null)
				{
					joiningServerUI.ShowPortrait(m_cachedPilotPortrait);
				}

				// A target server tagged "nexus" picks the nexus loading image; any other target
				// picks the generic one.
				var connectingToNexus = m_connectingToServer != null && m_connectingToServer.tags.Contains("nexus");
				PlayerHud.Instance.JoiningServerUI.SetLoadingImage(
					connectingToNexus ? LoadingImageEnum.Nexus : LoadingImageEnum.Anywhere
				);
			}
			else if ( !IsFadedToBlack() && ClientUIState != ClientUIStateEnum.None && ClientUIState != ClientUIStateEnum.EnteringPortal )
            {
				// The screen is left up while faded to black, in state None, or in EnteringPortal.
				PlayerHud.Instance.JoiningServerUI.Hide();
			}

			if ( Recorder != null )
			{
				// A paused recorder starts as soon as the system passes the recording check.
				if (Recorder.State == RecorderState.Paused && CanSystemHandleRecording())
				{
					Jot.Out("Starting gif recording");
					Recorder.Record();
				}

				// The running flag blocks a second user capture until the save callback clears it,
				// and a null filename from the save is reported as an error.
				if (!isUserTriggeredGifCapturingRunning && InputManager.Instance.GetActionUp(RewiredActions.System_Capture_Gif))
				{
					TriggerClientEvent("input_gif_capture");
					var textColor = Color.white;
					if (ChatPanel.Instance != null)
					{
						ChatPanel.Instance.AddText(TextMachine.GetUI("capture_gif_start"), textColor);
					}
					isUserTriggeredGifCapturingRunning = true;
					SaveGif((filename) =>
					{
						isUserTriggeredGifCapturingRunning = false;
						Jot.Out("OnProcessedUserGif", filename);
						if (ChatPanel.Instance != null)
						{
							if (filename == null)
							{
								ChatPanel.Instance.AddText(TextMachine.GetUI("capture_gif_error"), textColor);
							}
							else
							{
								ChatPanel.Instance.AddText(String.Format(TextMachine.GetUI("capture_gif_done"), filename), textColor);
							}
						}
					});
				}
			}

			// Help and quest log toggle on release unless an input field takes the action.
			if (PlayerHud.Instance != null && InputManager.Instance.GetActionUp(RewiredActions.System_Open_Help) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.System_Open_Help))
			{
				PlayerHud.Instance.ToggleHelpMenu();
			}
			if (PlayerHud.Instance != null && InputManager.Instance.GetActionUp(RewiredActions.System_Mission_Log) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.System_Mission_Log))
			{
				PlayerHud.Instance.ToggleQuestLog();
			}
			if (playerInput.GetButtonDown(RewiredActions.System_Change_Active_Mission) && !InputManager.Instance.DoesThisActionGetConsumedByInputField(RewiredActions.System_Change_Active_Mission))
			{
				CyclePlayerActiveQuest();
			}
            // Quick heal needs a local player record whose unit has a UnitScript.
            if (InputManager.Instance.QuickHeal)
            {
                var playerRecord = GetLocalPlayerRecord();
                if (playerRecord != null && playerRecord.unit != null)
                {
                    var unit = playerRecord.unit.GetComponent<UnitScript>();
                    if (unit != null)
                    {
                        unit.TryToQuickHeal();
                    }
                }
            }

			// Handle spectator input events.
			if (isSpectator) // This is only set on the client side on GETPD, and if we're not a weird server
			{
				// Fly the specator around
				if (spectatorFollowShortId == 0)
				{
					// Free flight is used when no unit is being followed (follow id 0), with arrow
					// keys building the direction.
					var inputDir = Vector2.zero;
					if (Input.GetKey(KeyCode.UpArrow))
						inputDir.y += 1;
					if (Input.GetKey(KeyCode.DownArrow))
						inputDir.y -= 1;
					if (Input.GetKey(KeyCode.RightArrow))
						inputDir.x += 1;
					if (Input.GetKey(KeyCode.LeftArrow))
						inputDir.x -= 1;

					const float verticalMovementFactor = 0.1f;

					// Increase and decrease vertical speed.
					if (Input.GetKeyDown(KeyCode.F))
					{
						// F and S raise or lower the speed factor by 0.1, and D resets it to 1.
						spectateSpeedFactor += verticalMovementFactor;
					}
					if (Input.GetKeyDown(KeyCode.S))
					{
						spectateSpeedFactor -= verticalMovementFactor;
					}

					// Reset vertical speed.
					if (Input.GetKeyDown(KeyCode.D))
					{
						spectateSpeedFactor = 1f;
					}

					if (spectateSpeed <= 0f)
					{
						spectateSpeedFactor = verticalMovementFactor;
					}

					const bool mouseMovement = true;
					if (mouseMovement && Input.GetMouseButton(1))
					{
						// Holding the right mouse button replaces the arrow direction with mouse
						// axis deltas.
						inputDir.x = Input.GetAxis("Mouse X");
						inputDir.y = Input.GetAxis("Mouse Y");
					}

					if (inputDir.sqrMagnitude > 0)
					{
						// Direction is normalized, so diagonals are not faster, and each move
						// sends the new viewpoint to the server.
						var offs = inputDir.normalized * Time.deltaTime * spectateSpeed;
						spectatorPosition += offs.XYZ();
						// Tell the server where our viewport should be.
						LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerMoveViewpoint(spectatorPosition.XY()));
                        // Speed grows while moving and shrinks while idle, clamped to 3 to 15
                        // times the factor. With factor 1, speed 5 and dt 0.02, moving gives 5 ×
                        // (1 + 0.02 × 5 × 0.2) = 5.1; idle speed falls toward 3.
                        spectateSpeed = Mathf.Clamp(spectateSpeed * (1 + Time.deltaTime * spectateSpeed * 0.2f) * spectateSpeedFactor, 3 * spectateSpeedFactor, 15 * spectateSpeedFactor);
                    }
                    else
                    {
                        spectateSpeed = Mathf.Clamp(spectateSpeed * (1 - Time.deltaTime * spectateSpeed * 0.2f) * spectateSpeedFactor, 3 * spectateSpeedFactor, 15 * spectateSpeedFactor);
                    }

					// Move the camera.  Iffy.
					CameraScript cameraScript = Camera.main.GetComponent<CameraScript>();
					// Clears the camera target so it looks at the free spectator position with
					// short smoothing.
					cameraScript.smoothTime = 0.1f;
					cameraScript.SetTargetEntity(null);
					cameraScript.SetLookAtPos(spectatorPosition);
				}
				else
				{
					Entity follow = EntHand._lookupUnitNoRequest(spectatorFollowShortId);
					if (follow != null)
					{
						CameraScript cameraScript = Camera.main.GetComponent<CameraScript>();
						cameraScript.smoothTime = 0.1f;
						cameraScript.SetTargetEntity(follow);

						// Keeps the spectator position on the followed entity, so free flight
						// starts from there if following stops.
						spectatorPosition = follow.transform.position;
					}
				}
			}
			// Purge out old landmark information
			if (lastLandmarkPingFrom.Count > 0)
			{
				// Ping ids older than radarLandmarkPingTimeout are collected first and removed
				// afterward, because the dictionary cannot change while it is being enumerated.
				var removeTheseIds = new List<int>();
				float pingTimeout = globals.radarLandmarkPingTimeout;
				foreach (var pingTime in lastLandmarkPingFrom)
				{
					if (pingTime.Value + pingTimeout < Time.time)
						removeTheseIds.Add(pingTime.Key);
				}
				foreach (var key in removeTheseIds)
				{
					lastLandmarkPingFrom.Remove(key);
				}
			}

			PurgeEffectTimestamps();
			Trader.Update();
			}
        }

	/// <summary>
	/// Saves under persistentDataPath/Screenshots, creating the folder if needed. The file name
	/// uses local short date and long time with slashes, backslashes and colons replaced by dashes,
	/// so its format depends on culture. The coroutine does the capture, so the Jot.Out call runs
	/// before the file is written.
	/// </summary>
	private void TakeScreenshot()
	{
		string basePath = Application.persistentDataPath + "/Screenshots/";
		if (!Directory.Exists(basePath))
		{
			Directory.CreateDirectory(basePath);
		}
		System.DateTime now = System.DateTime.Now;
		string filename = basePath + now.ToShortDateString().Replace("/", "-").Replace("\\", "-") + "-" + now.ToLongTimeString().Replace(":", "-") + ".png";
		StartCoroutine(CoroTakeScreenshotAndSaveToImageFile(filename));
		Jot.Out("Saved screenshot to", filename);
	}

    public bool DidCameraJustChangePosition
	{
		get
		{
			var now2 = Time.time;
			// True for half a second after a plane change, a teleport completing, or a server
			// connection.
			return now2 - timePlaneChanged < 0.5f || now2 - timeTeleportCompleted < 0.5f || now2 - timeConnectedToServer < 0.5f;
		}
	}

	/// <summary>
	/// Works out the camera side-length multiplier and the music state from the territory under the
	/// player and from nearby units whose configs ask for zoom or music.
	/// </summary>
	private void UpdateCameraZoomAndMusic()
	{
		var playerUnit = UnitScript.localPlayerUnitScript;
		if (playerUnit == null)
			return;

		var playerPosition = playerUnit.transform.position;

		var primaryCameraZoomMultiplier = 1f;

		// Check territory under player for zoom mod
		var territory = LUTManager.GetTerritoryNameUnderPlayer();
		// A territory event fires only when the territory name changes; the elevation-based
		// territory event fires only on a change to a non-null name.
		if (lastTerritoryNameUnderPlayer != territory)
		{
			if (clientEventManager != null)
			{
				clientEventManager.TriggerAtPlaneWithLocalPlayer("territory_tile_" + territory);
			}
			lastTerritoryNameUnderPlayer = territory;
		}
		if (clientEventManager != null)
		{
			var tc = RadarUnit.GetTerritoryConfigAt(playerPosition);
			var ter = tc == null ? null : tc.name;
			if (ter != lastTerritoryNameUnderPlayerByElevation)
			{
				lastTerritoryNameUnderPlayerByElevation = ter;
				if (ter != null)
					clientEventManager.TriggerAtPlaneWithLocalPlayer("territory_elev_" + ter);
			}
		}

		var terrConfig = SBConfig.Instance.GetTerritoryConfigs().Get(territory);
		// The zoom multiplier starts at 1 and can only go up, first by territory and then by
		// nearby units.
		if (terrConfig.cameraZoomMultiplier > primaryCameraZoomMultiplier)
			primaryCameraZoomMultiplier = terrConfig.cameraZoomMultiplier;

		// The override is a ratio to the configured side length; with an override of 60 and a side
		// length of 40 it is 1.5. A territory override replaces the terrain one because it is
		// applied second.
		var cameraSidelengthOverride = 1f;
		if (currentTerrainConfig.cameraSideLengthOverride > 0)
		{
			var cameraConfig = SBConfig.Instance.cameraConfig;
			cameraSidelengthOverride = currentTerrainConfig.cameraSideLengthOverride / cameraConfig.sideLength;
		}
		if (terrConfig.cameraSideLengthOverride > 0)
		{
			var cameraConfig = SBConfig.Instance.cameraConfig;
			cameraSidelengthOverride = terrConfig.cameraSideLengthOverride / cameraConfig.sideLength;
		}

		// Boss fight and music override are cleared on every call and rebuilt from the units in
		// range.
		SteambirdsAudioMixer.bossFight = false;
		SteambirdsAudioMixer.musicTrackOverride = null;

		// Check all enemy units in the area
		EntityHandler entityManager = EntHand;
		var knownUnits = entityManager._knownUnits;


		foreach (var kvp in knownUnits)
		{
			var networkUnitRecord = kvp.Value;
			if (networkUnitRecord == null) continue;
			var ent = networkUnitRecord.entity;
			if (ent == null) continue;

			var otherUnitScript = ent as UnitScript;
			if (otherUnitScript == null || otherUnitScript.unitConfig == null) continue;

			var otherUnitConfig = otherUnitScript.unitConfig;
			
			// Skips units that neither raise the zoom nor set music, before the distance check.
			if (otherUnitConfig.cameraZoomMultiplier <= primaryCameraZoomMultiplier && String.IsNullOrEmpty(otherUnitConfig.musicTrackOverride)) continue;

			var offset = (playerPosition - otherUnitScript.transform.position);
			// Squared distances are compared, so units outside cameraZoomRadius are skipped
			// without a square root.
			if (offset.sqrMagnitude > otherUnitConfig.cameraZoomRadius * otherUnitConfig.cameraZoomRadius) continue;

			if (!String.IsNullOrEmpty(otherUnitConfig.musicTrackOverride))
			{
				// The first unit in range sets the track, and a different track from another unit
				// clears it to null. A later unit can then set it again, because the check is only
				// for empty.
				if (String.IsNullOrEmpty(SteambirdsAudioMixer.musicTrackOverride))
				{
					SteambirdsAudioMixer.musicTrackOverride = otherUnitConfig.musicTrackOverride;
				}
				else if (SteambirdsAudioMixer.musicTrackOverride != otherUnitConfig.musicTrackOverride)
				{
					SteambirdsAudioMixer.musicTrackOverride = null;
				}
			}

			if (otherUnitConfig.cameraZoomMultiplier > primaryCameraZoomMultiplier)
			{
				primaryCameraZoomMultiplier = otherUnitConfig.cameraZoomMultiplier;
				// Hysteresis: with no boss fight in the last result, the player must be within 75%
				// of the radius (15 for a radius of 20); once it is on, the full radius keeps it
				// on.
				if (!SteambirdsAudioMixer.prevBossFight)
				{
					float offsetFalloffBound = otherUnitConfig.cameraZoomRadius * 0.75f;
					if ( (playerPosition - otherUnitScript.transform.position).sqrMagnitude <= offsetFalloffBound * offsetFalloffBound )
						SteambirdsAudioMixer.bossFight = true;
				}
				else
				{
					SteambirdsAudioMixer.bossFight = true;
				}
			}

			
		}

		var camera = Camera.main;
		var cameraScript = camera.GetComponent<CameraScript>();

		// Applies the combined multiplier together with the player unit's own zoom modifier.
		cameraScript.SetSideLengthMultiplier(cameraSidelengthOverride * primaryCameraZoomMultiplier,
			playerUnit.cameraZoomMod);
	}

	private Moments.Recorder Recorder
    {
		get
        {
			// Looked up from the main camera on first use in play mode and tried again on each
			// access while still null.
			if (m_recorder == null)
            {
				if (this != null && UnityEngine.Application.isPlaying)
					m_recorder = Camera.main.GetComponent<Moments.Recorder>();
			}

			return m_recorder;
		}
    }

	public bool CanSystemHandleRecording()
	{
		// Always true in the editor; otherwise needs over 900 MB of graphics memory and a measured
		// rate above 30 fps.
		return Application.isEditor || (SystemInfo.graphicsMemorySize > 900 && perfMeasurer != null && perfMeasurer.fpsSoFar > 30);
	}

	public void TriggerBugGif()
	{
		// Only an active recording can be saved, so any other recorder state skips the capture.
		if (Recorder == null || Recorder.State != Moments.RecorderState.Recording)
		{
			Jot.Out("Skipping upload because recorder is not recording.");
			return;
		}

		// Both report URLs are cleared first, so a report sent before the upload ends has no gif
		// link; the upload result is then set on both.
		BugReporter.LastBugGifUrl = null;
		abuseReporter.LastBugGifUrl = null;
		SaveGif((filename) =>
		{
			Jot.Out("OnProcessedBugGif", filename);
			if (filename == null)
			{
				return;
			}

			// Upload the gif and go into "Waiting" state until complete
			var task = SBABackendHelper.CreateUserUpload(this, Persist.backendClient, "bug", "user", null, "image/gif", filename, true);
			task.OnComplete += _ => BugReporter.LastBugGifUrl = abuseReporter.LastBugGifUrl = task.Result;
		});
	}

	public void TriggerDeathGif(PlayerRecord record)
	{
		if (Recorder == null || Recorder.State != Moments.RecorderState.Recording)
		{
			Jot.Out("Skipping upload because recorder is not recording.");
			return;
		}
		SaveGif((filename) =>
		{
			Jot.Out("OnProcessedDeathGif", filename);
			if (filename == null)
			{
				return;
			}

			// If the entity handler or its game config is gone the saved file is deleted and
			// nothing is uploaded.
			if (EntHand == null || EntHand.gameConfig == null)
            {
				// We're quitting
				File.Delete(filename);
				return;
            }

			SBABackendHelper.CreateUserUpload(this, Persist.backendClient, "death", "user", null, "image/gif", filename, true);
		});
	}

	/// <summary>
	/// The handler is declared as null first so the lambda can unsubscribe itself after the first
	/// saved file. The caller's callback is sent to the main thread and gets the filename as
	/// reported, which may be null.
	/// </summary>
	private void SaveGif(Action<string> finalCallback)
	{
		Recorder.Save();
		Action<int, string> result = null;
		result = (int worker_id, string filename) =>
		{
			Recorder.OnFileSaved -= result;
			MainThreadDispatcher.DispatchOnMain(() =>
			{
				if (finalCallback != null)
				{
					finalCallback(filename);
				}
			});
		};
		Recorder.OnFileSaved += result;
	}

	public void RequestKillUnit(Entity ent, KillInfo killInfo)
	{
		// Sends the kill request at most once per entity, then sets isDeathRequested; the reason
		// goes as a byte with the kill position.
		AssertClient();
		if ( ent.isDeathRequested )
			return;
		
		LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestKill( ent.shortId, (byte)killInfo.killReason, killInfo.pos.x, killInfo.pos.y ));
		ent.isDeathRequested = true;
	}

	/// <summary>
	/// A message from the server that packs the death summary values into PlayerDeathStats and
	/// passes them to the death wrap-up state machine.
	/// </summary>
	[Message(MessageSemantic.ToClient)]
	public void ClientDeathSummaryInformation(int planeXp, int planeLevel, string planeClassName, int pilotLevelBefore, int pilotLevelAfter, int pilotXpDelta, int pilotXpTotal)
	{
		m_deathWrapupStateMachine.OnDeathSummaryStatsReceived(new PlayerDeathStats()
		{
			planeXp = planeXp,
			planeLevel = planeLevel,
			planeClassName = planeClassName,
			pilotLevelBefore = pilotLevelBefore,
			pilotLevelAfter = pilotLevelAfter,
			pilotXpDelta = pilotXpDelta,
			pilotXpTotal = pilotXpTotal
		});
	}

	/// <summary>
	/// Sends queued ids to the server four per query, with empty slots filled with int.MaxValue;
	/// six ids make two queries, the second carrying two fillers. Without a local peer it returns
	/// before clearing, so the ids stay queued. Sent ids are then stamped as pending, and entries
	/// pending for more than 3 seconds are dropped so they can be requested again.
	/// </summary>
	public void UpdateUnknownUnits()
	{
		for (int i = 0; i < _unknownUnits.Count; i += 4)
		{
			var unit_a = _unknownUnits[i];
			var unit_b = (i + 1 >= _unknownUnits.Count ? int.MaxValue : _unknownUnits[i + 1]);
			var unit_c = (i + 2 >= _unknownUnits.Count ? int.MaxValue : _unknownUnits[i + 2]);
			var unit_d = (i + 3 >= _unknownUnits.Count ? int.MaxValue : _unknownUnits[i + 3]);
			EntHand.ClearBrokenShortIds(ref unit_a, ref unit_b, ref unit_c, ref unit_d);

			if (LocalPeer == null)
			{
				return;
			}

			if (EntHand.IsLoggingQueries)
			{
				EntHand.LogNetwork("ServerQuery unknown units", unit_a.DumpId(), unit_b.DumpId(), unit_c.DumpId(), unit_d.DumpId());
			}

			LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerQuery(unit_a, unit_b, unit_c, unit_d));
		}
		for (int i = 0; i < _unknownUnits.Count; ++i)
		{
			_pendingUnits[_unknownUnits[i]] = Time.timeSinceLevelLoad;
		}
		// s_resetPending is a shared list emptied here and reused, since the dictionary cannot be
		// changed while it is being enumerated.
		s_resetPending.Clear();
		foreach (var pu in _pendingUnits)
		{
			float pendingFor = Time.timeSinceLevelLoad - pu.Value;
			if (pendingFor > 3)
			{
				s_resetPending.Add(pu.Key);
			}
		}
		
		for (int i = 0; i < s_resetPending.Count; ++i)
		{
			_pendingUnits.Remove(s_resetPending[i]);
		}
		
		_unknownUnits.Clear();
	}

	/// <summary>
	/// An id is queued only if it is not already queued, pending, or waiting on a queued spawn.
	/// </summary>
	private void _requestUnit(int shortId)
	{
		if (_unknownUnits.Contains(shortId))
		{
			return;
		}
		if (_pendingUnits.ContainsKey(shortId))
		{
			return;
		}
		if (EntHand.HasQueuedSpawnFor(shortId))
		{
			return;
		}
		_unknownUnits.Add(shortId);
	}

	/// <summary>
	/// Returns list of pending units to look up
	/// </summary>
	public Dictionary<int, float> GetPendingUnits()
	{
		// Returns the live dictionary, so changes by the caller affect request throttling.
		return _pendingUnits;
	}

	public void RemovePendingUnit(int shortId)
	{
		if (_pendingUnits.ContainsKey(shortId))
		{
			_pendingUnits.Remove(shortId);
		}
	}

	/// <summary>
	/// Returns the entity of a known record, which can itself be null; an unknown id is queued for
	/// a server query and null is returned.
	/// </summary>
	public Entity _lookupUnit(int shortId)
	{
		NetworkUnitRecord record;
		if (EntHand._knownUnits.TryGetValue(shortId, out record))
		{
			return record.entity;
		}
		_requestUnit(shortId);
		return null;
	}
	
	/// <summary>
	/// Can be good to discover entities you know exist somewhere before you start
	///  listening for spawn events for the entity.  For instance if you are encoding
	///  another entity that knows the exit, like a portal.
	/// </summary>
	public void ForceUnitLookup(int shortId)
	{
		_lookupUnit(shortId);
	}

	/// <summary>
	/// Runs after each login. The inventory transport is always replaced, with a warning if the old
	/// one still had RPCs. The first run broadcasts Init and sets up the 5-second and 1-second
	/// performance views, and later runs broadcast Reinit. Neither happens when not rendering.
	/// </summary>
	public void PostLoginInit()
	{
		// Possibly perform logic like refreshing cached UI data from client.
		// Might not be needed, but once we get support for game specific client settings this might work.
		Preferences.TriggerSideEffects();
		LoadFriendList();

		if (invTransport != null && invTransport.RPCs.Count > 0)
		{
			Jot.Warn("Inventory transport replaced with active RPCs", invTransport.RPCs.Count);
		}
		invTransport = new Inventory.ClientToServerTransport();

		if (wasInitializedAlready)
		{
			if (GlobalConfig.doesRender)
			{
				LevelObject.BroadcastMessage("Reinit", SendMessageOptions.DontRequireReceiver);
			}
		}
		else
		{
			if (GlobalConfig.doesRender)
			{
				LevelObject.BroadcastMessage("Init", this.DefaultFlags());
				perfMeasurer = new PerfView(PerfMonitor.Instance, 5f);
				perfMeasurer.OnPeriod += this.OnPerfMeasure;
				new PerfView(PerfMonitor.Instance, 1f).OnPeriod += this.OnSecond;
			}
			else
			{
				Jot.Out("Not rendering, not initing level objects");
			}
		}
		var camera = Camera.main;
		var cameraScript = camera.GetComponent<CameraScript>();
		if (cameraScript == null)
		{
			// wasInitializedAlready stays false if the main camera has no CameraScript, so the
			// next call takes the first-run path again.
			return;
		}

		cameraScript.SetJamSize(1f);
		wasInitializedAlready = true;
	}
}
