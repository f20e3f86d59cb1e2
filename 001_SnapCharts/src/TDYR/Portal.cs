using System.Collections.Generic;
using Copper;
using Lidgren.Network;
using Rewired;
using VeldeNia;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;
namespace TDYR
{
	/// <summary>
	/// Client-side portal entity. Its state arrives in _entOptions, which is decoded by
	/// ApplyEntOptions and rebuilt by UpdateNumPlayers, so the field order of CreateEntOptions must
	/// stay in step with both.
	/// </summary>
	public class Portal : Entity
	{
		public const float START_ANIMATION_DURATION = 15.5f;
		public const float FINISH_ANIMATION_DURATION = 15.5f;

		public bool IsDungeonPortal;
		public bool IsDungeonExit;
		public string DungeonType;
		public RegisteredHost TargetHost;
		public bool IsPowered = true; //determines whether this portal closes and acts as a cosmetic only
		public PortalArtOverride[] DungeonPortalArtOverrides = new PortalArtOverride[0]; //chance to set a custom art prefab per dungeon type
		
		public Color MeterUnpoweredColor;
		public Color MeterPoweredColor;
		public string Title;
		public string CapacityLabel;
		private float timeStart;
		private float timeFinish;
		private string dungeonTypeTag;
		private CircleStatMeter timeMeter;
		private bool hasStartedPlayingExitAnimation;
		private UnitScript hasTeleportedThisUnit;
		private bool hasUsableDestination = true;
		private PortalCarrierController artController;
		private float nextUpdateTextTime;
		private float nextUpdateCountTime;

		private string portalArt = "PortalCarrierPrefab";
		private bool isFullOfPlayers;

		private static readonly RegisteredHostSerializer RegisteredHostSerializer = new RegisteredHostSerializer();

		/// <summary>
		/// Negative infinity lets the first teleport attempt through with no cooldown.
		/// </summary>
		private float nextPossiblePortalAttempt = float.NegativeInfinity;

		//Portals that lead to 3 brothers, either entrance or exit, will give warnings approximately this often when the local player doesn't have a max level character or
		//otherwise isn't powerful enough
		private float next3BrosWarning;
		private const float TIME_BETWEEN_3BROS_WARNINGS = 3f;

		[System.Serializable]
		public struct PortalArtOverride
		{
			public string DungeonType;
			public string ArtPrefab;
		}

		public override void SubmissiveFixedUpdate(float elapsed)
		{
			base.SubmissiveFixedUpdate(elapsed);

			var now = gameBase.EntHand.GetServerGameTime();
			// Seconds left are rounded up and floored at zero, so a finish time of 3.2 s away
			// shows "04" and a past finish shows "00".
			var timeLeft = Mathf.CeilToInt(Mathf.Max(0, timeFinish - now));
			if (IsPowered)
			{
				if (IsDungeonPortal)
				{
					// The countdown has room for two digits only; 100 or more seconds left shows
					// "--".
					if (timeLeft > 99) //will update the UI async occasionally and then check here to see when we need to start cutting off digits after 2, by showing '--' instead
						artController.SetCountdownText("--");
					else
						artController.SetCountdownText(timeLeft.ToString("00"));
				}
				else
					artController.SetCountdownText("");
			}
			else
				artController.SetCountdownText("");

			// The flag makes the disappear animation start once, even though timeLeft stays at
			// zero on every later tick.
			if (IsDungeonPortal && IsPowered && timeLeft <= 0 && !hasStartedPlayingExitAnimation)
			{
				hasStartedPlayingExitAnimation = true;
				UpdateText();
				artController.Disappear();
			}

			// The text is rebuilt at most once per second of local time, plus once when the exit
			// animation starts.
			if (Time.time > this.nextUpdateTextTime)
			{
				this.nextUpdateTextTime = Time.time + 1f;
				this.UpdateText();
			}
		}

		public void UpdateText()
		{
			if(this.IsDungeonPortal)
			{
				var tier = TextMachine.GetDungeonTier(DungeonType);

				// The tier is clamped so the "00" format never grows past two digits; a tier of
				// zero or below shows no tier.
				if (tier > 99)
					tier = 99;

				if (tier > 0)
					artController.SetTierText(string.Format("{0:00}", tier));
				else
					artController.SetTierText("");
			}

			// The branches are ordered. A closing powered portal blanks its text before any host
			// check, and an unpowered portal never shows capacity.
			CapacityLabel = "";
			if (IsPowered && hasStartedPlayingExitAnimation)
			{
				Title = "";
				artController.SetDestinationText("");
			}
			else if(!IsPowered)
			{
				if (IsDungeonPortal)
				{
					Title = TextMachine.GetDungeonName(DungeonType);
					artController.SetDestinationText(Title);
				}
				else
				{
					Title = "";
					artController.SetDestinationText("");
				}
			}
			else if (TargetHost == null)
			{
				Title = TextMachine.GetDungeonName(DungeonType);
				artController.SetDestinationText(Title);
			}
			else if (TargetHost != null)
			{
				if (IsDungeonPortal)
				{
					Title = TextMachine.GetDungeonName(DungeonType);
					artController.SetDestinationText(string.Format("{0}\n({1}/{2})", Title, TargetHost.numPlayers, TargetHost.maxPlayers));
				}
				else
				{
					Title = TargetHost.hostName;
					artController.SetDestinationText(string.Format("{0} ({1}/{2})", Title, TargetHost.numPlayers, TargetHost.maxPlayers));
				}
				CapacityLabel = string.Format("({0}/{1})", TargetHost.numPlayers, TargetHost.maxPlayers);
				hasUsableDestination = true;
			}
			else
			{
				hasUsableDestination = false;
				Title = "??";
				artController.SetDestinationText(Title);
			}
		}

		public override bool IsValidGuidanceTarget()
		{
			if (TargetHost != null && HasTag("portal_basic"))
			{
				// A basic portal stops being a guidance target at 95% full. For example, 19 of 20
				// players is 0.95, which is not below the limit.
				const float percentToStopMatch = 0.95f;
				float percentFull = (float) TargetHost.numPlayers / (float) TargetHost.maxPlayers;
				return percentFull < percentToStopMatch;
			}

			return base.IsValidGuidanceTarget();
		}

		public string GetDestinationText()
		{
			return artController.GetDestinationText();
		}

		public void UpdateNumPlayers(int numPlayers)
		{
			// This requires TargetHost to be non-null.
			TargetHost.numPlayers = numPlayers;
			UpdateIsFullOfPlayers();

			//update the entoptions to store the new value in the event of reconnection to the server
			NetBufferCopperSerializer.Pool.Put(_entOptions);
			_entOptions = CreateEntOptions(TargetHost, IsDungeonPortal, DungeonType, timeStart, timeFinish, IsPowered, IsDungeonExit);
		}

		public static NetBuffer CreateEntOptions(RegisteredHost host, bool isDungeonPortal, string dungeon_type, float powerStart, float powerFinish,
			bool isPowered, bool isDungeonExit)
		{
			// The size is a starting hint only: twelve bytes plus one per character of the dungeon
			// type.
			var meta_param = NetBufferCopperSerializer.Pool.Get(12 + (dungeon_type == null ? 0 : dungeon_type.Length));
			RegisteredHostSerializer.Write(meta_param, ref host);

			//bitfield for more bools
			byte post_struct_fields = 0;
			post_struct_fields |= (byte)(isDungeonPortal ? 1 << 0 : 0);
			post_struct_fields |= (byte)(isPowered ? 1 << 1 : 0);
			post_struct_fields |= (byte)(isDungeonExit ? 1 << 2 : 0);

			meta_param.Write(post_struct_fields);
			meta_param.Write(dungeon_type);
			meta_param.Write(powerStart);
			meta_param.Write(powerFinish);

			return meta_param;
		}

		public override void ApplyEntOptions()
		{
			if (_entOptions == null)
			{
				Jot.Error("Null entOptions in Portal");
				return;
			}
			// The buffer is read from the start on every call, so it may be applied more than
			// once, for example after UpdateNumPlayers replaces it.
			_entOptions.Position = 0; //all other Ent's may or may not rewind to zero at the beginning of their ApplyEntOptions, but since this has VarUInts and always runs once we clearly need to rewind

			//read in the serverAddress object
			RegisteredHostSerializer.Read(_entOptions,out TargetHost);

			byte bitfield = _entOptions.ReadByte();
			IsDungeonPortal = (bitfield & (1 << 0)) == (1 << 0);
			IsPowered = (bitfield & (1 << 1)) == (1 << 1);
			IsDungeonExit = (bitfield & (1 << 2)) == (1 << 2);

			DungeonType = _entOptions.ReadString();
			// This tag is the lowercase "portal_" plus the dungeon type, and HasTag and GetTags
			// expose it.
			dungeonTypeTag = ("portal_" + DungeonType).ToLower();
			timeStart = _entOptions.ReadFloat();
			timeFinish = _entOptions.ReadFloat();

			// If several overrides match, the last one wins. The comparison ignores case.
			foreach (var p in DungeonPortalArtOverrides)
				if (p.DungeonType.Equals(DungeonType, System.StringComparison.OrdinalIgnoreCase))
					portalArt = p.ArtPrefab;
		}

		public void OnPortaledAUnit(object obj)
		{
			hasTeleportedThisUnit = null;
			// This is a cooldown in real time before the next attempt: 5 s for dungeon portals and
			// 10 s otherwise. It also clears the unit so it may use the portal again.
			nextPossiblePortalAttempt = Time.realtimeSinceStartup + (IsDungeonPortal ? 5f : 10f);
		}

		public float GetDuration()
		{
			// A finish time of zero or less means no timer, so the duration is reported as zero.
			if (timeFinish <= 0)
				return 0;
			return timeFinish - timeStart;
		}

		public float GetTimeRemaining()
		{
			return Mathf.Max(0, timeFinish - gameBase.EntHand.GetServerGameTime());
		}

		public override bool HasTag(string entityTag)
		{
			return base.HasTag(entityTag) || entityTag == "portal" || entityTag == dungeonTypeTag;
		}

		public override void GetTags(List<string> tags)
		{
			base.GetTags(tags);
			tags.Add("portal");
			tags.Add(dungeonTypeTag);
		}

		protected override void OnSpawned()
		{
			base.OnSpawned();

			// Pooled entities are reused, so per-spawn state is reset here. Init recreates
			// artController on the client.
			hasUsableDestination = false;
			hasStartedPlayingExitAnimation = false;
			hasTeleportedThisUnit = null;
			this.artController = null;
		}
		protected override void OnDespawned()
		{
			base.OnDespawned();

			this.DespawnCompositeArt();
		}

		protected override void Init(EntityParams initParams)
		{
			base.Init(initParams);

			descriptor.minUpdateInterval = 1000.0f;   // This should never have to update move.  It doesn't.
			descriptor.visibleRadius = 40f;   // The bar is kind of big

			if (initParams.Flags.Is(EntityFlags.IsClient))
			{
				// The art prefab must be chosen before this point, because ApplyEntOptions may
				// have switched portalArt.
				SetupArtObject(portalArt, "Planes");
				artObject.localRotation = Quaternion.AngleAxis(135, Vector3.back);
				artController = artObject.GetComponentInChildren<PortalCarrierController>();
				InitPoweredState();
				UpdateText();
			}

			currentVelocity = Vector2.zero;

			if (gameBase.IsClient && GameClient.Instance != null)
				GameClient.Instance.TriggerClientEvent("portal", this.transform.position, this.shortId);
		}

		private void InitPoweredState()
		{
			var currentTime = gameBase.EntHand.GetServerGameTime();
			if (IsPowered)
			{
				// Without a timer, or before the finish time, the portal is shown fully opened.
				// After the finish time, the burnout animation resumes at the elapsed offset,
				// capped at its length.
				if (timeFinish <= 0)
				{
					artController.SetProgressInStartAnimation(START_ANIMATION_DURATION, START_ANIMATION_DURATION);
					artController.OpenDoors();
				}
				else if (currentTime < timeFinish) //if this is true we aren't in the burnout animation
				{
					artController.SetProgressInStartAnimation(START_ANIMATION_DURATION, START_ANIMATION_DURATION);
					artController.OpenDoors();
				}
				else
				{
					var timeOfTimeSpentInFinish = currentTime - timeFinish;
					timeOfTimeSpentInFinish = Mathf.Clamp(timeOfTimeSpentInFinish, 0, FINISH_ANIMATION_DURATION);
					artController.SetProgressInFinishAnimation(timeOfTimeSpentInFinish);
				}
			}
			else if (IsDungeonPortal || IsDungeonExit)
			{
				// Unpowered dungeon portals play the start animation across their whole
				// start-to-finish window. Progress is clamped to that window.
				var timeOfTimeSpentInAnimation = currentTime - timeStart;
				var animationDuration = timeFinish - timeStart;
				timeOfTimeSpentInAnimation = Mathf.Clamp(timeOfTimeSpentInAnimation, 0, animationDuration);

				artController.SetProgressInStartAnimation(timeOfTimeSpentInAnimation, animationDuration);
			}

			UpdateIsFullOfPlayers();
		}

		private void UpdateIsFullOfPlayers()
		{
			if (TargetHost == null)
				return;

			//we have a server here (this is gameBase.IsClient but that means the game of which portal is a part of is a client)
			//see if there is any reason we'd want to check the player count client side to return earlier
			if (gameBase.IsClient == false)
				return;

			var isFullNow = TargetHost.numPlayers >= TargetHost.maxPlayers;
			// The doors are touched only when fullness changes. For example, at 10 of 10 players
			// the doors close, and they open again at 9.
			if (isFullNow == isFullOfPlayers) //if there's no change then don't update art to doors open/closed
				return;

			if(GlobalConfig.doesRender && artController != null)
			{
				if(isFullNow)
					artController.CloseDoors();
				else
					artController.OpenDoors();
			}

			isFullOfPlayers = isFullNow;
		}

		//we only use OnTriggerEnter and Stay to try to teleport units, since we want to consider a destination unusable
		//when the local player doesn't have a high enough level character 
		private void TryToTeleport(Collider2D otherCollider)
		{
			if (IsPowered == false)
				return;

			if (hasUsableDestination == false)
				return;

			if (hasStartedPlayingExitAnimation)
				return;

			if (isFullOfPlayers && !IsDungeonExit) //portals to exit the dungeon are always active so the player can tell themselves the dungeon is over early
				return;

			if (gameBase.IsClient == false)
				return; //events come back up from the server, so this really shouldn't happen in practice

			var unit = GetUnitScriptFromCollider(otherCollider);
			if (unit == null)
				return;

			// The portal may be destroyed without an exit event, so the unit it already sent is
			// ignored until OnPortaledAUnit clears it.
			if (unit == hasTeleportedThisUnit) //we don't get an OnTriggerExit event when the portal is destroyed
				return;

			if (!unit.CanTeleport())
				return;

			if (!unit.CanEnterPortal(false))
				return;

			if (TargetHost == null) //there is a throttling case where we might not know what the host is yet
				return;

			if (nextPossiblePortalAttempt > Time.realtimeSinceStartup)
				return;

			if (DungeonType == "Dungeon3Brothers")
			{
				var record = gameBase.PlayerDir.GetPlayerRecordByAccountId(unit.playerAccountId);
				// Level 90 or higher passes outright. A missing record fails without any upgrade
				// check.
				bool isRecordPowerfulEnough = record != null && record.pilotLevel >= 90;

				if (!isRecordPowerfulEnough && record != null)
				{
					//maxed out characters can skip the rest of this, but maybe someone who isn't max level can still get in if they are powerful enough
					var plane = record.currentPlaneRecord;
					if (plane != null)
					{
						var pcc = plane.playerClassConfig;
						isRecordPowerfulEnough = true;
						foreach (string upgradeTag in new[]
						{
					"LightningSusceptibility",
					"WaterSusceptibility",
					"BurnSusceptibility",
					"PoisonSusceptibility",
					"SlowSusceptibility"
						}) //arbitrarily selecting 5 different kills required
						{
							var curSevere = plane.ClientGetUpgradeCapUsed(upgradeTag);
							var botMax = plane.playerClassConfig.GetUpgradeCap(upgradeTag);
							// The character needs at least half the cap used in each of the five
							// upgrade tags. For example, a cap of 10 needs 5, and 4 blocks entry.
							if (curSevere < botMax / 2) //half of the enemies dropping this are max level bossing ones, and this does seem to have a positive effect
															//in making new players die less, though it isn't the only thing.
															//items have diminishing chance of dropping at max level, and if we gate this at max level it's possibly too many kills before that drops off in this Tag
							{
								isRecordPowerfulEnough = false;
								break;
							}
						}
					}
				}

				if (!isRecordPowerfulEnough)
				{
					// The warning is limited to once every three seconds, because OnTriggerStay2D
					// calls this every physics step.
					if (Time.unscaledTime > next3BrosWarning)
					{
						next3BrosWarning = Time.unscaledTime + TIME_BETWEEN_3BROS_WARNINGS;
						ChatPanel.Instance.AddText(TextMachine.GetUI("3BrothersNotPowerfulEnough"),
							Color.red);
					}

					//cannot enter the boss fight if someone's plane isn't developed enough
					//this can be (and has as of July 2019) deadlocked forever, though we expect the initial condition that will cause such a deadlock goes away
					//but what's to say it won't happen again
					return;
				}
			}

			// The unit is recorded before sending so that further stay events do not send it
			// twice.
			hasTeleportedThisUnit = unit;
			// The dungeon is marked finished before the teleport request is sent.
			if (IsDungeonExit)
				GameClient.Instance.SendMarkDungeonFinished();
			var token = GameClient.Instance.SendPlayerThroughPortal(shortId);
			unit.OnEnteringPortal(token);
			if (PlayerHud.Instance != null)
			{
				bool isNexus = TargetHost != null && TargetHost.tags.Contains("nexus");
    			PlayerHud.Instance.JoiningServerUI.SetLoadingImage(isNexus ? LoadingImageEnum.Nexus : LoadingImageEnum.Anywhere);
    		}
		}

		private void OnTriggerEnter2D(Collider2D otherCollider)
		{
			TryToTeleport(otherCollider);
		}

		private void OnTriggerStay2D(Collider2D otherCollider)
		{
			//to accommodate the case when we move from one Territory to another without collider's enter event
			TryToTeleport(otherCollider);
		}

		private void OnTriggerExit2D(Collider2D collider)
		{
			if (IsPowered == false)
				return;

			if (hasUsableDestination == false)
				return;

			if (hasStartedPlayingExitAnimation)
				return;

			if (gameBase.IsClient == false)
				return;

			var unit = GetUnitScriptFromCollider(collider);
			if (unit == null)
				return;

			if (unit == hasTeleportedThisUnit)
				return;

			if (!unit.CanTeleport())
				return;

			// On leaving the trigger, the unit is told through CanEnterPortal(true). The guard
			// checks match TryToTeleport up to this point.
			unit.CanEnterPortal(true);
		}
	}
}
