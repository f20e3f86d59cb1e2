/*
 * Each rendered client frame, this keeps a set of pooled radar markers in step with the entities
 * worth tracking. It places markers for off-screen entities on an ellipse around the screen
 * centre, pointing from the local player toward each one. LateUpdate runs four steps in a fixed
 * order: UpdateCurrentUnits decides membership, UpdateAngles sets each unit's off-screen flag and
 * direction and swaps the quest guidance target's marker type, UpdateRendering positions and
 * labels markers and then runs teleport-target selection, and UpdateOnscreenQuestEnemyMarker
 * places a marker over an on-screen guidance target. The currentUnits and allRadarUnits
 * collections always hold the same units because only AddUnitToRadar and RemoveUnitFromRadar
 * change them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using PathologicalGames;
using VeldeNia.Common;
using Smooth.Algebraics;
using System;
using TDYR;



public class Radar : MonoBehaviour
{
	/// <summary>
	/// Assigned in Awake, so the most recently awakened radar is the one other code reaches.
	/// </summary>
	public static Radar Instance;

	public Transform simpleMarkerPrefab;
	public Transform questEnemyPrefab;
	public Transform playerPrefab;
	public Transform portalPrefab;
	public Transform builingPrefab;
	public Transform lootbagPrefab;
	public Transform dungeonMarkerPrefab;
	public Transform onscreenQuestMarkerPrefab;

	public Color playerFriendColor;
	public float playerFriendMarkerScale;
	public int playerFriendSortOrder;

	public Color playerOtherColor;
	public float playerOtherMarkerScale;
	public int playerOtherSortOrder;

	public Color targetDangerColor;
	public float playerPreselectMarkerScale;
	public float playerNeighborMarkerScaleFactor;

	/// <summary>
	/// Created once in Awake and only toggled and moved afterwards; it is never pooled.
	/// </summary>
	Transform currentQuestMarker;
	/// <summary>
	/// Setup and Discard spawn and despawn through these pools, so they must exist before any unit
	/// is added; LateUpdate fetches them before it calls UpdateCurrentUnits.
	/// </summary>
	SpawnPool markerPool;
	SpawnPool planePool;

	/// <summary>
	/// One radar unit per entity. allRadarUnits holds the same units, kept alongside so rendering
	/// and counting can iterate the units directly.
	/// </summary>
	Dictionary<Entity, RadarUnit> currentUnits = new Dictionary<Entity, RadarUnit>();
	HashSet<RadarUnit> allRadarUnits = new HashSet<RadarUnit>();

	/// <summary>
	/// Scratch buffers reused every frame to avoid allocation. GetRadarEntities returns tempUnits
	/// itself, so a caller's list is overwritten by the next call.
	/// </summary>
	List<Entity> tempRawEntities = new List<Entity>(200);
	List<OtherPlayer> tempRawOtherPlayers = new List<OtherPlayer>(200);
	List<Entity> tempUnits = new List<Entity>(200);
	HashSet<Entity> tempEntitySet = new HashSet<Entity>();
	/// <summary>
	/// Units due for removal are gathered here so currentUnits is not changed while it is being
	/// enumerated.
	/// </summary>
	HashSet<RadarUnit> tempRemoveUnits = new HashSet<RadarUnit>();

	/// <summary>
	/// The entity whose unit currently carries the Quest display type; UpdateAngles compares it
	/// with the live guidance target to detect a change.
	/// </summary>
	private Entity previousGuidanceTarget = null;

	/// <summary>
	/// When false, UpdateCurrentUnits receives an empty entity list, so every portal, unit and
	/// building marker is removed, and UpdateAngles treats the guidance target as absent.
	/// </summary>
	bool isVisible = true;

	void Awake()
	{
		Instance = this;
		currentQuestMarker = Instantiate(onscreenQuestMarkerPrefab);
		currentQuestMarker.gameObject.SetActive(false);

		// Rebinding controls changes the teleport prompt text, so it is rebuilt on every rebind;
		// OnDestroy removes this handler again.
		InputManager.Instance.ControlsRebound += UpdateTeleportKeycode;
		UpdateTeleportKeycode();
	}

	void OnDestroy()
	{
		InputManager.Instance.ControlsRebound -= UpdateTeleportKeycode;
	}

	public bool IsVisible()
	{
		return isVisible;
	}

	public void SetIsVisible(bool visible)
	{
		isVisible = visible;
	}

	/// <summary>
	/// Selection state owned by DisplayTeleportInfo. RemoveUnitFromRadar clears these whenever
	/// their unit goes back to the pool, so a recycled unit is never treated as a target.
	/// </summary>
	private RadarUnit teleportTarget;
	private float timeOnTeleportTarget;
	private RadarUnit preselectTarget;
	private float timeOnPreselectTarget;
	/// <summary>
	/// Replaced in Awake by UpdateTeleportKeycode with localized text.
	/// </summary>
	string teleportKeycode = "[c]";

	void UpdateTeleportKeycode()
	{
		var gClient = GameClient.Instance;
		// If the client or its preferences are missing, the key prompt text is used rather than
		// the click prompt text.
		var clickToTeleport = gClient != null && gClient.Preferences != null && gClient.Preferences.ClickToTeleportToPlayer;
		var txt = string.Empty;
		if (clickToTeleport)
		{
			txt = TextMachine.GetUI("radar_teleport_click");
		}
		else
		{
			txt = TextMachine.GetUI("radar_teleport");
		}
		teleportKeycode = TextMachine.ReplacePlaceholders(txt);
	}

	void LateUpdate()
	{
		// Markers are built only on a client that renders; a headless run keeps no radar state.
		if (!GameClient.Instance.IsClient)
			return;

		if (!GlobalConfig.doesRender)
			return;

		if (markerPool == null)
		{
			markerPool = PoolManager.Pools["PFX"];
			planePool = PoolManager.Pools["Planes"];
		}

		// Membership must come first so that new units get angles this frame. Rendering reads
		// isOffscreen and the pointing values set by UpdateAngles, and the on-screen quest marker
		// reads isOffscreen too.
		UpdateCurrentUnits();
		UpdateAngles();
		UpdateRendering();
		UpdateOnscreenQuestEnemyMarker();
	}

	/// <summary>
	/// Divides baseSize by the smaller of the art's x and y extents. With extents (1.2, 0.3) and
	/// base 0.6 the result is 0.6 / 0.3 = 2. A null transform gives 1, and a zero extent gives
	/// positive infinity under float division.
	/// </summary>
	private float GetScaleCompensation(Transform artTrf, float baseSize = 0.6f)
	{
		if (artTrf == null)
			return 1;

		var artInfo = artTrf.GetComponent<ArtInfo>();
		var bounds = artInfo.bounds;
		float scale = 1;
		var extent = bounds.extents;
		if (extent.x < extent.y)
		{
			scale = baseSize / extent.x;
		}
		else
		{
			scale = baseSize / extent.y;
		}
		return scale;
	}

	/// <summary>
	/// The marker is hidden unless a guidance target id exists, the entity can be found, it has a
	/// radar unit, and that unit is on screen. In that last case the off-screen arrow is hidden
	/// instead, so only one of the two shows.
	/// </summary>
	void UpdateOnscreenQuestEnemyMarker()
	{
		var gClient = GameClient.Instance;
		var questGuidanceTargetId = gClient.localPlayerGuidanceTargetId;
		if (!questGuidanceTargetId.HasValue)
		{
			currentQuestMarker.gameObject.SetActive(false);
			return;
		}
		var questGuidanceTarget = gClient.EntHand._lookupUnitNoRequest(questGuidanceTargetId.Value);
		if (questGuidanceTarget == null)
		{
			currentQuestMarker.gameObject.SetActive(false);
			return;
		}

		var radarEntry = currentUnits.GetDefault(questGuidanceTarget, null);
		if (radarEntry == null)
		{
			currentQuestMarker.gameObject.SetActive(false);
			return;
		}
		if (radarEntry.isOffscreen)
		{
			currentQuestMarker.gameObject.SetActive(false);
			return;
		}
		else
		{
			var artTrf = questGuidanceTarget.artObject;
			// The inverse of the compensation is clamped. A compensation of 2 gives 0.5, raised to
			// 0.7; a compensation of 0.1 gives 10, lowered to 5; infinity gives 0, raised to 0.7.
			// Larger art therefore gets a larger marker.
			var scale = Mathf.Clamp(1f / GetScaleCompensation(artTrf, baseSize: 0.6f), 0.7f, 5f);
			currentQuestMarker.localScale = Vector3.one * scale;
			currentQuestMarker.gameObject.SetActive(true);
			currentQuestMarker.position = questGuidanceTarget.transform.position;
		}
	}

	/// <summary>
	/// Waits one frame, then runs the quest-enemy effect only if the unit is still shown at that
	/// point.
	/// </summary>
	private IEnumerator DelayQuestEnemyThing(RadarUnit runit)
	{
		yield return null; // wait one frame for Setup to house the rigibody in its proper unreachable location.
		if (!runit.shown)
			yield break;

		runit.DoNewQuestEnemyThing();
	}

	void UpdateAngles()
	{

		//   +PI/2
		// +PI\0/-PI
		//   -PI/2

		Camera cam = Camera.main;
		CameraScript camScript = cam.GetComponent<CameraScript>();
		if (camScript == null)
			return;

		Vector2 visibleDelta = camScript.GetVisibleDeltaScreen();

		// Width of the screen strip excluded at the right edge. An entity drawn inside that strip
		// counts as off screen and gets an arrow.
		float radarXOffset = Mathf.Abs(visibleDelta.x);

		if (UnitScript.localPlayerUnit == null)
			return;

		Vector3 playerPos = UnitScript.localPlayerUnit.transform.position;
		foreach (var kvp in currentUnits)
		{
			var runit = kvp.Value;
			if (runit.entity == null)
			{
				continue;
			}

			Vector3 screenPos = cam.WorldToScreenPoint(runit.transform.position);
			// Strict comparisons, so a point exactly on a screen edge counts as off screen.
			if (screenPos.x > 0
				&& screenPos.x < Screen.width - radarXOffset
				&& screenPos.y > 0
				&& screenPos.y < Screen.height
			)
			{
				runit.isOffscreen = false;
			}
			else
			{
				runit.isOffscreen = true;
				// The direction is flattened to the XY plane. A zero-length delta stays the zero
				// vector, which gives an angle of Atan2(0, 0) = 0.
				Vector3 delta = (runit.transform.position - playerPos).SetZ(0);
				float length = delta.magnitude;
				if (length > 0)
				{
					delta = delta / length;
				}

				runit.pointingDistance = length;
				runit.pointingDirection = delta;

				// Atan2(x, y) measures from +Y and grows clockwise: straight up is 0, a delta of
				// (1, 0) to the right is 90, left is -90 and straight down is 180.
				float angle = Mathf.Atan2(delta.x, delta.y) * Mathf.Rad2Deg;

				runit.pointingAngle = angle;
			}
		}

		// The guidance target is resolved again here and forced to null while the radar or HUD is
		// hidden, so hiding the radar also takes away the Quest styling.
		Entity ghost = null;
		int? ghostShortId = GameClient.Instance.localPlayerGuidanceTargetId;
		if (!isVisible || !PlayerHud.Instance.IsHudShown())
		{
			ghostShortId = null;
		}
		if (ghostShortId != null)
		{
			ghost = GameClient.Instance.EntHand._lookupUnitNoRequest(ghostShortId.Value);
		}
		// A unit's display type fixes which prefab Setup spawns, so a change of target is handled
		// by removing and re-adding units. The old target comes back as Enemy and the new one as
		// Quest, each keeping its off-screen flag and shown state.
		if (ghost != previousGuidanceTarget)
		{
			Jot.Msg("quests", "Swap guidance target",
				ghost, ghost != null ? ghost.shortId : 0,
				"prev", previousGuidanceTarget, previousGuidanceTarget != null ? previousGuidanceTarget.shortId : 0);
			if (previousGuidanceTarget != null)
			{
				bool wasShown = false;
				bool wasOffscreen = false;
				if (currentUnits.ContainsKey(previousGuidanceTarget))
				{
					RadarUnit rUnit = currentUnits[previousGuidanceTarget];
					wasShown = rUnit.shown;
					wasOffscreen = rUnit.isOffscreen;
					RemoveUnitFromRadar(rUnit);
				}
				UnitScript previousGuidanceUnit = previousGuidanceTarget as UnitScript;
				// Only a unit still visible to the radar is re-added here. Any other former target
				// stays off until UpdateCurrentUnits adds it again next frame with its default
				// type.
				if (previousGuidanceUnit != null && previousGuidanceUnit.isVisibleInRadar())
				{
					var newRadarUnit = AddUnitToRadar(previousGuidanceTarget, RadarUnit.DisplayTypeEnum.Enemy);
					newRadarUnit.isOffscreen = wasOffscreen;
					// Show with a zero offset restores visibility; UpdateRendering moves the
					// marker to its real place later in this frame.
					if (wasShown)
						newRadarUnit.Show(Vector2.zero);
				}
			}

			if (ghost != null)
			{
				bool wasShown = false;
				bool wasOffscreen = false;
				if (currentUnits.ContainsKey(ghost))
				{
					RadarUnit rUnit = currentUnits[ghost];
					wasShown = rUnit.shown;
					wasOffscreen = rUnit.isOffscreen;
					RemoveUnitFromRadar(rUnit);
				}
				// The new target is added even if it was not in currentUnits before, so it appears
				// at once without waiting for UpdateCurrentUnits.
				var newRadarUnit = AddUnitToRadar(ghost, RadarUnit.DisplayTypeEnum.Quest);
				newRadarUnit.isOffscreen = wasOffscreen;
				if (wasShown)
					newRadarUnit.Show(Vector2.zero);
			}

			previousGuidanceTarget = ghost;
		}
	}

	void UpdateCurrentUnits()
	{

		List<Entity> entities;
		// When hidden, the shared tempUnits list is emptied and used as the entity list, so the
		// removal pass below clears the tracked units.
		if (isVisible && PlayerHud.Instance.IsHudShown())
		{
			entities = GetRadarEntities();
		}
		else
		{
			entities = tempUnits;
			entities.Clear();
		}

		Vector3 playerPos = UnitScript.localPlayerUnitScript == null ? Vector3.zero : UnitScript.localPlayerUnitScript.transform.position;
		// The cutoff is squared so it can be compared with sqrMagnitude without a square root. A
		// cutoff of 50 becomes 2500, so a player-team unit 60 away (3600) is skipped.
		var distCutoff = SBConfig.Instance.GetGlobalConfig().radarPlayerCutoff;
		distCutoff *= distCutoff;
		tempEntitySet.Clear();
		for (var i = 0; i < entities.Count; ++i)
		{
			var ent = entities[i];
			var unitScript = ent as UnitScript;
			if (unitScript != null && !unitScript.isVisibleInRadar())
			{
				// A unit hidden from the radar is kept only when it is the current guidance
				// target. A null target id fails this test too.
				int? gqtId = GameClient.Instance.localPlayerGuidanceTargetId;
				if (gqtId != unitScript.shortId || gqtId == null)
				{
					continue;
				}
			}

			// The distance cut applies to every player-team unit that reaches this point,
			// including a guidance target on that team.
			if (unitScript != null && unitScript.team == Team.playerTeam)
			{
				var sqrDistToPlayer = (unitScript.transform.position - playerPos).sqrMagnitude;
				if (sqrDistToPlayer > distCutoff)
				{
					continue;
				}
			}

			tempEntitySet.Add(ent);

			if (!currentUnits.ContainsKey(ent))
			{
				// An entity re-added while it is still the guidance target is given the Quest type
				// at once; any other entity gets the type its kind implies.
				AddUnitToRadar(ent, ent == previousGuidanceTarget ? RadarUnit.DisplayTypeEnum.Quest : (RadarUnit.DisplayTypeEnum?)null);
			}
		}

		tempRemoveUnits.Clear();

		foreach (var kvp in currentUnits)
		{
			var ent = kvp.Key;
			// Portals, units and buildings are removed when they are missing from this frame's
			// entity set. Other kinds, such as loot bags or dungeon markers, are removed only when
			// their GameObject is inactive.
			if (ent is Portal || ent is UnitScript || ent is Building)
			{
				if (!tempEntitySet.Contains(ent))
				{
					tempRemoveUnits.Add(kvp.Value);
					continue;
				}

			}
			else if (!ent.gameObject.activeInHierarchy)
			{
				tempRemoveUnits.Add(kvp.Value);
				continue;
			}

			// A destroyed transform, or an entity whose short id no longer matches the id saved at
			// creation, removes the unit. A matching entity is then added fresh by the next
			// frame's pass.
			if (kvp.Value.transform == null)
			{
				tempRemoveUnits.Add(kvp.Value);
			}
			else if (ent.shortId != kvp.Value.shortId)
			{
				tempRemoveUnits.Add(kvp.Value);
			}
		}

		foreach (var runit in tempRemoveUnits)
			RemoveUnitFromRadar(runit);
	}

	/// <summary>
	/// Takes a unit from the RadarUnit pool. An override type takes priority; otherwise the checks
	/// run in order, so a portal or building on the player team still gets its own type, and only
	/// the remaining player-team entities become Player.
	/// </summary>
	RadarUnit AddUnitToRadar(Entity ent, RadarUnit.DisplayTypeEnum? overrideType = null)
	{
		var runit = RadarUnit.GetRadarUnit();

		runit.entity = ent;
		runit.shortId = ent.shortId;
		runit.transform = ent.transform;
		runit.spawnedTime = Time.time;

		if (overrideType != null)
		{
			runit.displayType = overrideType.Value;
		}
		else if (ent is LootBagScript)
		{
			runit.displayType = RadarUnit.DisplayTypeEnum.LootBag;
		}
		else if (ent is Building)
		{
			runit.displayType = RadarUnit.DisplayTypeEnum.Building;
		}
		else if (ent is Portal)
		{
			runit.displayType = RadarUnit.DisplayTypeEnum.Portal;
		}
		else if (ent is DungeonMarker)
		{
			runit.displayType = RadarUnit.DisplayTypeEnum.DungeonMarker;
		}
		else if (ent.team == Team.playerTeam)
		{
			runit.displayType = RadarUnit.DisplayTypeEnum.Player;
		}
		else
		{
			runit.displayType = RadarUnit.DisplayTypeEnum.Enemy;
		}

		// Dictionary.Add throws on a duplicate key, so every caller either checks ContainsKey or
		// removes the old unit first.
		currentUnits.Add(ent, runit);
		allRadarUnits.Add(runit);
		// Setup spawns from markerPool, so this needs the pools fetched in LateUpdate.
		Setup(runit);

		return runit;
	}

	void RemoveUnitFromRadar(RadarUnit runit)
	{
		// The entity is read before the unit goes back to its pool, because the dictionary key is
		// needed after that.
		var ent = runit.entity;
		if (runit == teleportTarget)
			teleportTarget = null;
		if (runit == preselectTarget)
			preselectTarget = null;
		Discard(runit);
		RadarUnit.PutRadarUnit(runit);
		currentUnits.Remove(ent);
		allRadarUnits.Remove(runit);
	}

	/// <summary>
	/// Returns the shared tempUnits list. On the client it holds known active units, portals and
	/// buildings that report IsInteresting. On the server it holds active AI units plus the local
	/// peer's quest guidance target when guidance is enabled.
	/// </summary>
	public List<Entity> GetRadarEntities()
	{
		tempUnits.Clear();

		if (UnitScript.localPlayerUnit == null)
		{
			return tempUnits;
		}

		if (!GameClient.Instance.IsServer)
		{
			tempRawEntities.Clear();
			GameClient.Instance.EntHand.GetKnownActiveEntities<Entity>(tempRawEntities);

			tempRawOtherPlayers.Clear();
			var otherPlayerCount = 0;
			FriendList fl = GameClient.Instance.friendList;
			var myPlayerObj = UnitScript.localPlayerUnit;
			Entity myPlayerEnt = null;
			if (myPlayerObj != null)
			{
				myPlayerEnt = myPlayerObj.GetComponent<Entity>();
			}
			for (var i = 0; i < tempRawEntities.Count; i++)
			{
				var ent = tempRawEntities[i];
				if (ent == null)
					continue;

				// The local player is skipped. Friends on the player team are always taken and
				// counted; other players are set aside for the cap below; enemies and portals are
				// taken directly.
				if (ent is UnitScript || ent is Portal)
				{
					// skip local player
					if (ent == myPlayerEnt)
						continue;

					// if it's on the player team
					if (ent.team == Team.playerTeam)
					{
						// if it's a player
						UnitScript us = ent as UnitScript;
						if (us != null)
						{
							// if it's a friend
							// friends are always shown
							if (us.playerAccountId.IsValid && fl.IsFriendByAccountId(us.playerAccountId))
							{
								tempUnits.Add(ent);
								++otherPlayerCount;
								continue;
							}
							else
							{
								tempRawOtherPlayers.Add(new OtherPlayer { entity = ent });
								continue;
							}
						}
					}

					tempUnits.Add(ent);
				}
				else if (ent is Building)
				{
					if ((ent as Building).IsInteresting())
					{
						tempUnits.Add(ent);
					}
				}
			}

			// do other player cutoff
			{
				// total player caps are the most we'll ever display,
				// so if there are that many people + friends, we need to 
				// reduce the number of non-friends
				var playerSoftCap = SBConfig.Instance.GetGlobalConfig().radarPlayersSoftCap;
				// we're going to cut down the number of non-friends to:
				// - at least our minimum (generally zero)
				// - at most our total minus number of friends
				var nonFriendsCountMin = SBConfig.Instance.GetGlobalConfig().radarPlayersNonFriendsMin;
				var nonFriendsCount = tempRawOtherPlayers.Count;

				// Non-friends are trimmed only when there are more than the minimum and friends
				// plus non-friends exceed the soft cap. Example: cap 20, minimum 0, 5 friends, 30
				// others gives 15. With 25 friends the result is -5, which is raised to 0.
				if (nonFriendsCount > nonFriendsCountMin && nonFriendsCount + otherPlayerCount > playerSoftCap)
				{
					// we want to cut down the number of non-friends
					// we got it down to the total mimus friends, 
					// but not less than the minimum
					nonFriendsCount = playerSoftCap - otherPlayerCount;
					if (nonFriendsCount < nonFriendsCountMin)
					{
						nonFriendsCount = nonFriendsCountMin;
					}
					else if (nonFriendsCount > tempRawOtherPlayers.Count)
					{
						nonFriendsCount = tempRawOtherPlayers.Count;
					}
				}

				// if we're skipping anyone
				if (nonFriendsCount > 0 && nonFriendsCount < tempRawOtherPlayers.Count)
				{
					// Measure and sort our list, so that we can show the closest-ish players
					// and safely swap planes.

					var distanceCoefficient = SBConfig.Instance.GetGlobalConfig().radarPlayersDistanceCoefficient;
					var levelCoefficient = SBConfig.Instance.GetGlobalConfig().radarPlayersLevelCoefficient;
					var myPlayerPos = myPlayerObj != null ? myPlayerObj.transform.position : Vector3.zero;
					var myPlayerLevel = 0;
					var pr = GameClient.Instance.GetLocalPlayerRecord();
					if (pr != null && pr.currentPlaneRecord != null)
					{
						myPlayerLevel = pr.currentPlaneRecord.level;
					}
					for (var i = 0; i < tempRawOtherPlayers.Count; ++i)
					{
						var rop = tempRawOtherPlayers[i];
						var rEnt = rop.entity;
						var us = rEnt as UnitScript;
						if (us == null)
							continue;

						var distToPlayer = (rEnt.transform.position - myPlayerPos).SetZ(0).magnitude;

						var pd = GameClient.Instance.GetPlayerData(us.playerAccountId);
						var otherPlayerLevel = (pd == null ? 0 : pd.lastSeenPlaneLevel);
						// Absolute level difference, so a player above or below the local player
						// by the same amount weighs the same.
						var levelDiff = (otherPlayerLevel <= myPlayerLevel ? myPlayerLevel - otherPlayerLevel : otherPlayerLevel - myPlayerLevel);

						// Lower weight means kept first. With a distance coefficient of 1, a level
						// coefficient of 10, distance 40 and a level gap of 3, the weight is 40 +
						// 30 = 70.
						rop.weight = (distanceCoefficient * distToPlayer) + (levelCoefficient * levelDiff);
						// OtherPlayer is a struct, so the changed copy has to be written back into
						// the list.
						tempRawOtherPlayers[i] = rop;
					}
					tempRawOtherPlayers.Sort((a, b) =>
					{
						return a.weight.CompareTo(b.weight);
					});
				}

				//take ones we decide to take
				for (var i = 0; i < nonFriendsCount; ++i)
					tempUnits.Add(tempRawOtherPlayers[i].entity);
			}
		}
		else
		{
			var gServer = GameServer.Instance;
			for (var whichUnit = 0; whichUnit < gServer.ActiveAIUnitCount; whichUnit++)
			{
				var activeUnit = gServer.GetActiveAIUnitAtIndex(whichUnit);
				if (activeUnit == null)
					continue;
				tempUnits.Add(activeUnit);
			}

			if (SBConfig.Instance.GetGlobalConfig().questGuidanceEnabled)
			{
				var ghost = GameServer.Instance.GetQuestGuidanceTarget(GameClient.Instance.LocalPeer.Id);
				if (ghost != null)
				{
					tempUnits.Add(ghost);
				}
			}
		}

		return tempUnits;
	}

	/// <summary>
	/// Counts come from each unit's current display type, so the guidance target counts under
	/// quests rather than its own kind.
	/// </summary>
	public void GetCounts(out int players, out int quests, out int portals, out int enemies, out int buildings, out int lootbags, out int dungeonMarkers)
	{
		players = 0;
		quests = 0;
		portals = 0;
		enemies = 0;
		buildings = 0;
		lootbags = 0;
		dungeonMarkers = 0;

		foreach (var runit in allRadarUnits)
		{
			switch (runit.displayType)
			{
				case RadarUnit.DisplayTypeEnum.Player:
					++players;
					break;
				case RadarUnit.DisplayTypeEnum.Quest:
					++quests;
					break;
				case RadarUnit.DisplayTypeEnum.Portal:
					++portals;
					break;
				case RadarUnit.DisplayTypeEnum.Enemy:
					++enemies;
					break;
				case RadarUnit.DisplayTypeEnum.Building:
					++buildings;
					break;
				case RadarUnit.DisplayTypeEnum.LootBag:
					++lootbags;
					break;
				case RadarUnit.DisplayTypeEnum.DungeonMarker:
					++dungeonMarkers;
					break;
			}
		}
	}

	void UpdateRendering()
	{

		//   +Y
		// -X\0/+X
		//   -Y

		Camera cam = Camera.main;
		CameraScript camScript = cam.GetComponent<CameraScript>();
		if (camScript == null)
			return;

		Transform camTrf = cam.transform;
		Vector2 visibleDelta = camScript.GetVisibleDeltaScreen();
		float radarXOffset = Mathf.Abs(visibleDelta.x);
		// The usable area drops 1.3 times the right strip and keeps 85% of the height, and the
		// radius is 40% of the longer side. Example: 1920×1080 with a 200 strip gives (1660, 918),
		// which is wide, so the radius is 664.
		Vector2 radarSize = new Vector2(Screen.width - radarXOffset * 1.3f, Screen.height * 0.85f);
		bool isWide = radarSize.x > radarSize.y;
		float radarRadius = (isWide ? radarSize.x : radarSize.y) * 0.4f;

		// The centre moves left by the strip width. The depth passed is the camera's negated z, so
		// ScreenToWorldPoint measures that far from the camera.
		Vector3 radarCenterScreen =
			new Vector3(
				Screen.width * 0.5f - radarXOffset,
				Screen.height * 0.5f,
				-cam.transform.position.z
			);

		Vector3 innerOffset = new Vector3(0, 0, 0.01f);
		Vector3 innerArtLocalPositionOffset = new Vector3(0, 0, -2f);

		foreach (var runit in allRadarUnits)
		{
			// Hide units that are onscreen.
			bool onscreen = !runit.isOffscreen;
			// On-screen units are hidden every frame. Only off-screen units advance shownTime,
			// which drives the quest marker's shrink below.
			if (onscreen)
			{
				runit.Hide();
			}
			else
			{
				runit.shownTime += Time.deltaTime; // hidden units don't get to tick their timer
			}

			// Ensure the radar is non-egg-shaped.
			// The offset will sweep out a circle around the player, and then flatten it to fill the screen.
			float angle = runit.pointingAngle;
			Vector3 offset = runit.pointingDirection;
			offset.Normalize();
			float radius = radarRadius;
			Vector3 squishedOffset = offset;
			// The direction is scaled unevenly so markers fill an ellipse matching the radar area.
			// In the example the x factor is 664 and the y factor is 664 / (1660 / 918) ≈ 367,
			// which stays within the half height of 459.
			if (isWide)
			{
				squishedOffset.x *= radius;
				squishedOffset.y *= radius / (radarSize.x / radarSize.y);
			}
			else
			{
				squishedOffset.x *= radius / (radarSize.y / radarSize.x);
				squishedOffset.y *= radius;
			}

			// Show enemies that are offscreen.
			if (!onscreen)
			{
				runit.Show(squishedOffset);
			}

			// runit.offset is added after the conversion to world space, so it is a world-space
			// nudge.
			Vector3 where = cam.ScreenToWorldPoint(radarCenterScreen + squishedOffset) + runit.offset;
			// Non-enemy markers turn to face the camera and carry labels, a pointer and art; enemy
			// markers only rotate in the screen plane.
			if (runit.displayType != RadarUnit.DisplayTypeEnum.Enemy)
			{
				// Position our arrow.
				if (runit.markerTrf != null)
				{
					Quaternion lookRot = Quaternion.LookRotation(where - camTrf.position, Vector3.back);
					runit.markerTrf.localRotation = lookRot;
					runit.markerTrf.position = where;
				}

				// Position our index.
				if (runit.markerIndex != null)
				{
					// Align all x to the left or outermost for readibility.
					if (offset.x > 0.3f)
					{
						runit.Align(true);
					}
					if (offset.x < -0.3f)
					{
						runit.Align(false);
					}

					Transform inner = runit.markerIndex.Pointer;
					inner.localRotation = Quaternion.AngleAxis(angle, Vector3.back);
					inner.localPosition = inner.localRotation * innerOffset;
				}
				if (runit.innerArt != null)
				{
					if (!(runit.displayType == RadarUnit.DisplayTypeEnum.Player && SBConfig.Instance.GetGlobalConfig().radarShowsPortraits))
					{
						// rotate and offset planes and portraits so they are centered on the arrow point
						runit.innerArt.localRotation = runit.transform.rotation;
						// The art copies the entity's rotation and is shifted back by its scaled
						// bounds centre, so its visual centre sits on the arrow point, then moved
						// 2 units toward -z.
						runit.innerArt.localPosition = -(runit.innerArt.localRotation * runit.innerArtBounds.center.MulPointwise(runit.innerArt.localScale)) + innerArtLocalPositionOffset;
					}
				}
				if (runit.displayType == RadarUnit.DisplayTypeEnum.Quest)
				{
					// Once a quest marker has been shown longer than the welcome time, any pending
					// bump is cancelled and the marker switches to its small state.
					if (runit.shownTime > SBConfig.Instance.GetGlobalConfig().radarQuestWelcomeTime)
					{
						runit.markerIndex.Animator.ResetTrigger("PlayBump");
						runit.markerIndex.Animator.SetBool("IsSmall", true);
					}
				}
				SetupBadges(runit.entity as UnitScript, runit);

			}
			else
			{
				if (runit.markerTrf != null)
				{
					runit.markerTrf.rotation = Quaternion.AngleAxis(angle, Vector3.back);
					runit.markerTrf.position = where;
				}
			}

			if (runit.displayType == RadarUnit.DisplayTypeEnum.Player)
			{
				// SetupPortrait leaves innerArt null when no portrait data exists yet, so it is
				// tried again every frame until the data arrives.
				if (SBConfig.Instance.GetGlobalConfig().radarShowsPortraits && runit.innerArt == null)
				{
					SetupPortrait(runit.entity as UnitScript, runit);
				}
			}
			else if (runit.displayType == RadarUnit.DisplayTypeEnum.Portal)
			{
				runit.SetTitle(runit.GetDescription());

				Portal unit = runit.entity as Portal;
				float progress = 0;
				if (unit != null)
				{
					runit.SetSubTitle(unit.CapacityLabel, Color.white);
					var d = unit.GetDuration();
					if (d > 0)
					{
						// A powered portal shows its remaining fraction, for example 30 of 120
						// seconds gives 0.25. An unpowered portal shows 1, and a zero duration
						// leaves 0.
						progress = unit.IsPowered ? unit.GetTimeRemaining() / d : 1;
					}
				}
				runit.SetProgress(progress);
			}
			else if (runit.displayType == RadarUnit.DisplayTypeEnum.Quest)
			{
				if (UnitScript.localPlayerUnit != null)
				{
					Vector3 localPlayerPosition = UnitScript.localPlayerUnit.transform.position;
					// Flat distance rounded to a whole number, so 123.6 shows as "124".
					float distance = (runit.transform.position - localPlayerPosition).SetZ(0).magnitude;
					runit.SetAltTitle(distance.ToString("0"));
				}
				else
				{
					runit.SetAltTitle(string.Empty);
				}
			}
		}

		if (UnitScript.localPlayerUnit != null)
		{
			DisplayTeleportInfo();
		}
	}

	/// <summary>
	/// The rank is nonzero only for Player markers when rank badges are enabled; every other case
	/// passes 0 to SetBadgesFromRank.
	/// </summary>
	void SetupBadges(UnitScript us, RadarUnit runit)
	{
		if (runit.markerIndex == null || runit.markerIndex.Badges == null)
		{
			return;
		}

		var rank = 0;
		if (SBConfig.Instance.GetGlobalConfig().IsShowRankBadgesOnRadar())
		{
			var pd = GameClient.Instance.GetPlayerData(us);
			if (pd != null && pd.pilot != null)
			{
				rank = pd.pilot.level;
			}

			if (runit.displayType != RadarUnit.DisplayTypeEnum.Player)
			{
				rank = 0;
			}
		}

		runit.markerIndex.SetBadgesFromRank(rank);
	}

	/// <summary>
	/// Chooses at most one shown player marker as the teleport target. A candidate must stay the
	/// best pick for the preselect duration before it is promoted, and it is dropped later by the
	/// timeout rules below.
	/// </summary>
	void DisplayTeleportInfo()
	{
		if (teleportTarget != null)
		{
			if (teleportTarget.transform == null || !teleportTarget.transform.gameObject.activeInHierarchy)
			{
				teleportTarget = null;
			}
		}

		Vector3 playerAngles = UnitScript.localPlayerUnit.transform.eulerAngles;
		// Negated so that the heading turns the same way as pointingAngle, which lets the two be
		// subtracted directly.
		float playerAngle = -playerAngles.z.NormalizeAngle();
		// While a teleport countdown runs, the current target is kept whatever the aim, and
		// neither timeout drops it.
		bool isScreeSheltered = UnitScript.localPlayerUnitScript.secondsUntilTeleport > 0;

		RadarUnit winner = null;
		float currentScore = -1000;
		var selectionAngle = SBConfig.Instance.GetGlobalConfig().radarSelectionAngle;
		foreach (var kvp in currentUnits)
		{
			var runit = kvp.Value;
			if (runit.displayType != RadarUnit.DisplayTypeEnum.Player)
			{
				continue;
			}
			if (!runit.shown)
			{
				continue;
			}
			if (runit.markerTrf == null || runit.markerIndex == null)
			{
				continue;
			}

			// Score is a friend bonus of 20 plus a ping bonus of 10, minus the angle off aim. A
			// friend 15 degrees off scores 5 and beats a stranger 3 degrees off at -3.
			var angle = Mathf.Abs((playerAngle - runit.pointingAngle).NormalizeAngle());
			var angleAdv = (runit.IsFriend() ? 20f : 0f) - angle;
			var markedPlayer = GameClient.Instance.IsLandmarkPingedRecently(runit.shortId);
			if (markedPlayer)
			{
				angleAdv += 10;
			}

			// The current target wins outright and ends the search when it is hovered, within the
			// selection angle or sheltered. Otherwise it is skipped and cannot be preselected
			// again.
			if (runit == teleportTarget)
			{
				if (runit.markerIndex.IsHovered || angle < selectionAngle || isScreeSheltered)
				{
					currentScore = 1000;
					winner = runit;
					break;
				}

				continue;
			}

			// A hovered marker scores 1000 but the loop goes on, so a later hovered marker or the
			// current target can still replace it. No angle-based score can beat 1000.
			if (runit.markerIndex.IsHovered)
			{
				currentScore = 1000;
				winner = runit;
				continue;
			}

			if (angle < selectionAngle)
			{
				if (currentScore < angleAdv)
				{
					currentScore = angleAdv;
					winner = runit;
				}
			}
		}

		if (winner != null)
		{
			// Each frame with the same winner adds to the preselect timer, and after
			// radarPreselectDuration it becomes the teleport target. A new winner restarts the
			// timer from zero.
			if (winner == preselectTarget)
			{
				timeOnPreselectTarget += Time.deltaTime;
				if (timeOnPreselectTarget >= SBConfig.Instance.GetGlobalConfig().radarPreselectDuration)
				{
					timeOnTeleportTarget = 0;
					teleportTarget = winner;
				}
			}
			else
			{
				preselectTarget = winner;
				timeOnPreselectTarget = 0;
			}
		}
		else
		{
			preselectTarget = null;
		}

		if (teleportTarget != null && teleportTarget.markerIndex != null)
		{
			timeOnTeleportTarget += Time.deltaTime;

			// Past the sticky timeout the target is dropped once the aim is farther off than the
			// very-sticky angle; past the very-sticky timeout it is dropped whatever the aim.
			if (!isScreeSheltered && timeOnTeleportTarget > SBConfig.Instance.GetGlobalConfig().radarStickyTimeout
				&& Mathf.Abs((playerAngle - teleportTarget.pointingAngle).NormalizeAngle()) > SBConfig.Instance.GetGlobalConfig().radarVeryStickyAngle)
			{
				teleportTarget = null;
			}

			if (!isScreeSheltered && timeOnTeleportTarget > SBConfig.Instance.GetGlobalConfig().radarVeryStickyTimeout)
			{
				teleportTarget = null;
			}
		}

		var myPlayerLevel = 0;
		var pr = GameClient.Instance.GetLocalPlayerRecord();
		if (pr != null && pr.currentPlaneRecord != null)
		{
			myPlayerLevel = pr.currentPlaneRecord.level;
		}
		var neighborDistance = SBConfig.Instance.GetGlobalConfig().radarNeighborDistance;
		foreach (var kvp in currentUnits)
		{
			var runit = kvp.Value;
			if (!runit.shown)
				continue;
			if (runit.displayType != RadarUnit.DisplayTypeEnum.Player)
				continue;
			if (runit.markerTrf == null)
				continue;

			var friend = runit.IsFriend();
			var markedPlayer = GameClient.Instance.IsLandmarkPingedRecently(runit.shortId);
			if (runit == teleportTarget)
			{
				// the one being teleported to!
				runit.markerIndex.SetActive(true);
				runit.markerIndex.ActiveContainer.SetActive(true);
				runit.markerIndex.InactiveContainer.SetActive(false);
				runit.markerIndex.Sorting.sortingOrder = 10;
				runit.SetTitle(runit.GetDescription());
				runit.SetAltTitle(isScreeSheltered ? string.Empty : teleportKeycode);
				bool isDangerous = false;
				var tc = runit.GetTerritoryConfig();
				if (tc != null)
				{
					var theirTargetLevel = PlayerRecord.PlayerPlaneLevelByTier(tc.tier);
					// Example with a warning gap of 5: a territory level of 12 against the
					// player's 6 differs by 6, so it is marked dangerous.
					isDangerous = theirTargetLevel - myPlayerLevel >= SBConfig.Instance.GetGlobalConfig().levelGapForWarning;
					runit.SetSubTitle(
						TextMachine.GetTerritoryName(tc.name),
						isDangerous ? targetDangerColor : Color.white
					);
					runit.markerIndex.Danger.gameObject.SetActive(isDangerous);
				}
				else
				{
					runit.SetSubTitle(string.Empty, Color.white);
					runit.markerIndex.Danger.gameObject.SetActive(false);
				}

				// The alt title takes the subtitle's slot when no subtitle is shown.
				if (runit.HasSubTitle())
				{
					runit.markerIndex.AltTitle.transform.localPosition = runit.markerIndex.AltAnchor.localPosition;
				}
				else
				{
					runit.markerIndex.AltTitle.transform.localPosition = runit.markerIndex.SubAnchor.localPosition;
				}
				runit.markerIndex.ActiveFriendOverlay.transform.rotation = runit.markerIndex.Title.transform.rotation;
				runit.markerIndex.ActiveFriendOverlay.color = friend ? playerFriendColor : playerOtherColor;
				runit.markerIndex.ActiveFriendHeart.SetActive(friend);
				runit.markerIndex.Animator.SetBool("IsPulse", markedPlayer);
			}
			else
			{
				// not the one being teleported to!
				runit.markerIndex.SetActive(false);
				runit.markerIndex.ActiveContainer.SetActive(false);
				runit.markerIndex.InactiveContainer.SetActive(true);
				runit.markerIndex.Sorting.sortingOrder = friend ? 5 : 0;
				runit.SetTitle(string.Empty);
				runit.SetSubTitle(string.Empty, Color.white);
				runit.SetAltTitle(string.Empty);
				runit.markerIndex.ColorableSprite.color = friend ? playerFriendColor : playerOtherColor;
				runit.markerIndex.ColorableSprite.sortingOrder = friend ? playerFriendSortOrder : playerOtherSortOrder;
				runit.markerIndex.FriendIndicator.SetActive(friend);
				var lScale = runit.markerIndex.ColorableSprite.transform.localScale;
				var targetScale = friend ? playerFriendMarkerScale : playerOtherMarkerScale;
				// Markers of other players within neighborDistance of the teleport target are
				// scaled by the neighbor factor; a distance of zero turns this off.
				if (teleportTarget != null && neighborDistance > 0)
				{
					var distToPlayer = (runit.transform.position - teleportTarget.transform.position).SetZ(0).magnitude;
					if (distToPlayer <= neighborDistance)
					{
						targetScale *= playerNeighborMarkerScaleFactor;
					}
				}

				if (runit == preselectTarget)
				{
					// The scale moves toward the preselect scale as the timer fills. From 1 toward
					// 1.5, halfway through the duration gives 1.25; the fraction is capped at 1.
					var transition = timeOnPreselectTarget / SBConfig.Instance.GetGlobalConfig().radarPreselectDuration;
					if (transition > 1)
						transition = 1;
					targetScale += (playerPreselectMarkerScale - targetScale) * transition;
				}

				// normal and friend can have a gap, this will consider them
				lScale.x = lScale.y = targetScale;
				runit.markerIndex.ColorableSprite.transform.localScale = lScale;
				runit.markerIndex.InactiveAnimator.SetBool("IsPulse", markedPlayer);
			}
		}

		// The HUD receives the target's GameObject, or null when there is no target.
		PlayerHud.Instance.teleportTarget = teleportTarget != null ? teleportTarget.transform.gameObject : null;
	}

	void HideNow(RadarUnit runit)
	{
		if (!runit.shown)
			return;

		runit.CompleteHide();
	}

	void Setup(RadarUnit runit)
	{
		// Enemies get a simple marker tinted 20% of the way from the team colour to white, with no
		// art or title.
		if (runit.displayType == RadarUnit.DisplayTypeEnum.Enemy)
		{
			var trf = markerPool.Spawn(simpleMarkerPrefab, transform);
			runit.markerTrf = trf;
			runit.markerIndex = trf.GetComponent<MarkerIndex>();
			runit.markerIndex.ColorableSprite.color = Color.Lerp(
				runit.entity.team.baseColor, Color.white, 0.2f);

			runit.markerTrf.gameObject.SetLayerOnChildren(5); // UI

			runit.CompleteHide();
			return;
		}

		if (runit.displayType == RadarUnit.DisplayTypeEnum.Quest)
		{
			Jot.Msg("quests", "Setup guidance target", Time.frameCount, Time.time, runit.markerTrf, runit.entity, runit.shortId, "hash", runit.GetHashCode());
		}

		Transform tt = null;

		// Enemy has already returned above, so this switch covers the remaining display types.
		switch (runit.displayType)
		{
			case RadarUnit.DisplayTypeEnum.Quest:
				tt = markerPool.Spawn(questEnemyPrefab, transform);
				break;

			case RadarUnit.DisplayTypeEnum.Player:
				tt = markerPool.Spawn(playerPrefab, transform);
				break;

			case RadarUnit.DisplayTypeEnum.Portal:
				tt = markerPool.Spawn(portalPrefab, transform);
				break;

			case RadarUnit.DisplayTypeEnum.Building:
				tt = markerPool.Spawn(builingPrefab, transform);
				break;

			case RadarUnit.DisplayTypeEnum.LootBag:
				tt = markerPool.Spawn(lootbagPrefab, transform);
				break;

			case RadarUnit.DisplayTypeEnum.DungeonMarker:
				tt = markerPool.Spawn(dungeonMarkerPrefab, transform);
				break;
		}

		runit.markerTrf = tt;
		runit.markerIndex = tt.GetComponent<MarkerIndex>();

		var us = runit.entity as UnitScript;
		if (runit.displayType == RadarUnit.DisplayTypeEnum.Player)
		{
			if (SBConfig.Instance.GetGlobalConfig().radarShowsPortraits)
			{
				SetupPortrait(us, runit);
			}
			else
			{
				SetupPlaneArt(us, runit);
			}
		}
		else
		{
			SetupPlaneArt(us, runit);
		}

		// Quest titles are built from the entity's kind and formatted into the radar_mission text;
		// every other type uses the unit's own description.
		if (runit.displayType == RadarUnit.DisplayTypeEnum.Quest)
		{
			var ent = runit.entity;
			var title = string.Empty;
			if (ent is Portal)
			{
				var ptl = ent as Portal;
				ptl.UpdateText();
				title = ptl.Title;
			}
			else if (ent is Building)
			{
				var bldg = ent as Building;
				title = bldg.Title;
			}
			else if (ent is LootBagScript)
			{
				var lbs = ent as LootBagScript;
				if (lbs.drawnItems != null && lbs.drawnItems.Count > 0)
				{
					var ii = lbs.drawnItems[0];
					if (ii != null)
					{
						title = TextMachine.GetItemName(ii.defId);
					}
				}
			}
			else if (ent is DungeonMarker)
			{
				var dm = ent as DungeonMarker;
				title = dm.Title;
			}
			else
			{
				title = TextMachine.GetUnitName(ent.templateName);
			}
			runit.SetTitle(string.Format(TextMachine.GetUI("radar_mission"), title));
		}
		else
		{
			runit.SetTitle(runit.GetDescription());
		}

		// Every new marker starts hidden; UpdateRendering shows it once it is off screen.
		runit.CompleteHide();
	}

	/// <summary>
	/// Returns without setting innerArt when there is no portrait data. The portrait is parented to
	/// the first of these that exists: the active container, the scale transform, then the marker
	/// itself.
	/// </summary>
	void SetupPortrait(UnitScript us, RadarUnit runit)
	{
		var pd = GameClient.Instance.GetPlayerData(us);
		if (pd == null || pd.pilot == null || pd.pilot.portrait == null)
		{
			return;
		}
		var p = pd.pilot.portrait;

		var trf = p.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
		if (runit.markerIndex.ActiveContainer != null)
		{
			trf.SetParent(runit.markerIndex.ActiveContainer.transform, false);
		}
		else if (runit.markerIndex.ScaleTransform != null)
		{
			trf.SetParent(runit.markerIndex.ScaleTransform, false);
		}
		else
		{
			trf.SetParent(runit.markerTrf, false);
		}
		trf.localPosition = Vector3.zero;
		trf.localRotation = Quaternion.identity;
		trf.localScale = Vector3.one * 0.155f;
		runit.innerArt = trf;

		var allsprites = trf.GetComponentsInChildrenBFS<SpriteRenderer>();
		for (int i = 0; i < allsprites.Count; i++)
		{
			var ss = allsprites[i];
			ss.sortingLayerName = "Ingame UI";
			// Sorting orders are raised by 100 so the portrait draws above the marker sprites on
			// the same layer.
			ss.sortingOrder += 100;
		}

		runit.innerArt.gameObject.SetLayerOnChildren(5);
	}

	void SetupPlaneArt(UnitScript us, RadarUnit runit)
	{
		string artName = null;
		if (us != null)
			artName = us.art;

		// Portals never get art, so innerArt stays null and the scale code below is skipped.
		if (runit.displayType == RadarUnit.DisplayTypeEnum.Portal)
		{
			artName = null;
			return;
		}

		// A unit with no art name logs a warning and gets neither art nor fallback. Entities that
		// are not UnitScript have no art name and use the fallback.
		if (artName == null && us != null)
		{
			Jot.Warn("Null art for", us, us != null ? us.templateName : null);
			return;
		}

		float scaleMultiplier = 1f;
		// Past this check artName is set only when us is non-null, so us.empb below is reached
		// only with a unit.
		bool useFallback = artName == null || artName == "EnemyQuestTransparent";
		if (!useFallback)
		{
			Transform spawned;
			ArtInfo spawnedArtInfo;
			var x = Entity.GetArtObject(artName, planePool, us.empb);
			spawned = x.Item1;
			spawnedArtInfo = x.Item2;

			if (spawned != null)
			{
				if (runit.markerIndex.FallbackTransform != null)
					runit.markerIndex.FallbackTransform.gameObject.SetActive(false);

				var bounds = spawnedArtInfo.bounds;

				SetParticlesEnabled(spawned, false);
				SetSortingLayerOnChildren(spawned, "Ingame UI");

				if (runit.markerIndex.ScaleTransform != null)
				{
					spawned.SetParent(runit.markerIndex.ScaleTransform, false);
				}
				else
				{
					spawned.SetParent(runit.markerTrf, false);
				}
				runit.innerArt = spawned;
				runit.innerArtBounds = bounds;

				var extent = bounds.extents;
				// This scales by the larger extent. Extents (1.5, 0.5) give 0.6 / 1.5 = 0.4, and a
				// Player then gets 0.4 × 0.4 = 0.16.
				if (extent.x > extent.y)
				{
					scaleMultiplier = (0.6f / extent.x);
				}
				else
				{
					scaleMultiplier = (0.6f / extent.y);
				}

				spawnedArtInfo.Init();
			}
			else
			{
				useFallback = true;
			}
		}

		if (useFallback && runit.markerIndex.FallbackTransform != null)
		{
			runit.markerIndex.FallbackTransform.gameObject.SetActive(true);
		}

		if (runit.innerArt == null)
			return;

		// A zero extent makes the multiplier infinite, which is larger than float.MaxValue, so
		// infinite or non-positive results fall back to 1.
		if (scaleMultiplier > float.MaxValue || scaleMultiplier <= 0)
		{
			scaleMultiplier = 1;
		}

		switch (runit.displayType)
		{
			case RadarUnit.DisplayTypeEnum.Player:
			case RadarUnit.DisplayTypeEnum.Portal:
				runit.innerArt.localScale = new Vector3(.4f, .4f, .4f) * scaleMultiplier; // 0.4f
				break;
			default:
				runit.innerArt.localScale = new Vector3(.73f, .73f, .73f) * scaleMultiplier;
				break;
		}


		// Kill animation.
		var animator = runit.innerArt.GetComponent<Animator>();
		if (animator != null)
		{
			animator.enabled = false;
		}

		runit.innerArt.gameObject.SetLayerOnChildren(5);
	}

	/// <summary>
	/// Undoes Setup so the marker, the art and the RadarUnit can all be pooled again. It kills
	/// tweens targeting the unit and resets the unit's timers and visibility flags.
	/// </summary>
	void Discard(RadarUnit runit)
	{
		// Cleanup.
		if (runit.displayType == RadarUnit.DisplayTypeEnum.Quest)
		{
			Jot.Msg("quests", "Discard guidance target", Time.frameCount, Time.time, runit.markerTrf, runit.shortId, "hash", runit.GetHashCode());
		}

		DOTween.Kill(runit, false);

		runit.shownTime = 0;
		runit.offset = Vector3.zero;
		runit.isHiding = false;
		runit.shown = false;

		if (runit.innerArt != null)
		{
			// Re-enable animation.
			var animator = runit.innerArt.GetComponent<Animator>();
			if (animator != null)
			{
				animator.enabled = true;
			}

			// Portraits come from GetPortraitTransform rather than planePool, so they are
			// destroyed. Pooled plane art gets its sorting layer, particles and object layer
			// restored before it goes back.
			if (runit.displayType == RadarUnit.DisplayTypeEnum.Player && SBConfig.Instance.GetGlobalConfig().radarShowsPortraits)
			{
				Destroy(runit.innerArt.gameObject);
				runit.innerArt = null;
			}
			else
			{
				// Move inner art back into planes pool.
				SetSortingLayerOnChildren(runit.innerArt, "Default");
				SetParticlesEnabled(runit.innerArt, true);
				planePool.Despawn(runit.innerArt);
				runit.innerArt.gameObject.SetLayerOnChildren(0);
				runit.innerArt = null;
			}
		}

		if (runit.markerTrf != null)
		{
			// The marker index is cleared before despawning so the next spawn of this prefab
			// starts empty.
			runit.markerIndex.Clear();
			markerPool.Despawn(runit.markerTrf);
			runit.markerTrf = null;
		}
	}

	/// <summary>
	/// Reused buffer, cleared on every call.
	/// </summary>
	List<ParticleSystem> tmpParticleSystems = new List<ParticleSystem>(20);
	void SetParticlesEnabled(Transform spawned, bool enable)
	{
		tmpParticleSystems.Clear();
		spawned.GetComponentsInChildrenBFS<ParticleSystem>(tmpParticleSystems);
		for (var psx = 0; psx < tmpParticleSystems.Count; psx++)
		{
			var ps = tmpParticleSystems[psx];
			var emission = ps.emission;
			emission.enabled = enable;
		}
	}

	/// <summary>
	/// Static buffer shared by all callers and cleared on every call.
	/// </summary>
	static List<Renderer> s_rendererList = new List<Renderer>();
	static void SetSortingLayerOnChildren(Transform trf, string layerName)
	{
		s_rendererList.Clear();
		trf.GetComponentsInChildrenBFS(s_rendererList);

		for (int k = 0; k < s_rendererList.Count; k++)
			s_rendererList[k].sortingLayerName = layerName;
	}

	/// <summary>
	/// A candidate non-friend player; a lower weight ranks earlier when the list is trimmed to the
	/// soft cap.
	/// </summary>
	struct OtherPlayer
	{
		public Entity entity;
		public float weight;
	}
}
