using Lidgren.Network;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VeldeNia.Common;
using VeldeNia;

/// <summary>
/// Input state consumed by the player's unit under autopilot, which the update hooks here set as
/// a player would: the plane selection, flight, attacks, maneuvers, a teleport asked for in chat.
/// </summary>
public class PlayerAutopilot
{
	public float Throttle;
	public float Rudder;
	public float GunRotation;

	public bool Fire;
    public bool SecondaryFire;
	public bool SuperSpeed;
	public bool Maneuver;
    public bool ReturnHome;
    public bool Teleport;

    /// <summary>
    /// Just a hint for the AI, we might select a different target when we finish the maneuver.
    /// </summary>
    public int ManeuverTargetShortId;

    public bool Chill;

    Vector3 Position
    {
        get
        {
            // Falls back to the origin when no local unit exists, such as before spawning.
            if(UnitScript.localPlayerUnitScript != null)
            {
                return UnitScript.localPlayerUnitScript.transform.position;
            }
            else
            {
                return Vector3.zero;
            }
        }
    }
    
	string log;

	float nextUIActionTime;
	
	List<Vector3> followPath;

	Dictionary<string, float> maneuverProbMap;

	const int numWalls = 4;

	/// <summary>
	/// The territory tiles the server sent, and the walls' cells they make: numWalls across each
	/// tile, true where there is a wall or no tile yet.
	/// </summary>
	SpatialGrid<TerritoryTile> spawnGrid;
	bool[,] collisionGrid;

	/// <summary>
	/// The plane a player who called this pilot by name in chat flies, to teleport to.
	/// </summary>
	int teleportRequestShortId;

	static readonly Point[] gridSteps = { new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1) };

	public PlayerAutopilot()
	{
		followPath = new List<Vector3>();

		maneuverProbMap = new Dictionary<string, float>()
		{
			{"flat", 0.01f},
			{"pin", 0.01f},
			{"barrelRoll", 0.01f},
			{"invincibleDash", 0.01f},
			{"shortShield", 0.01f},
			{"warpForward", 0.01f},
			{"warpToAim", 0.01f},
			{"stopNSpin", 0.01f},
			{"tank", 0.01f},
			{"strafe", 0.01f},
			{"reverse", 0.01f},
			{"bash", 0.01f},
			{"dock", 0.01f},
			{"slow", 0.01f},
			{"dash", 0.01f},
			{"dashback", 0.01f},
		};
	}

	/// <summary>
	/// In the plane selection the autopilot takes what each menu offers first (the first slot,
	/// class and variant), and after a death it reads on through the death summary and leaves the
	/// pilot school, a second apart, as a player pressing advance (or back) would.
	/// </summary>
	public void UpdateUI()
	{
		var state = GameClient.Instance.ClientUIState;
		if (state != GameClient.ClientUIStateEnum.CharacterSelection && state != GameClient.ClientUIStateEnum.StaringAtDeathLocation || Time.time < nextUIActionTime)
		{
			return;
		}
		PilotSchoolUI pilotSchool = PlayerHud.Instance.currentPilotSchool;
		if (pilotSchool != null)
		{
			nextUIActionTime = Time.time + 1f;
			pilotSchool.OnButtonCancel();
		}
		else if (UGUIGenericLeftMenu.ActiveOne != null)
		{
			nextUIActionTime = Time.time + 1f;
			UGUIGenericLeftMenu.ActiveOne.OnButtonAdvanceCb();
		}
	}

	/// <summary>
	/// The teleport a chat asked for is pressed for one step, toward the plane of the player who
	/// asked (the step's last word on the target); the flag is let go the next step.
	/// </summary>
    void UpdateCheat()
    {
		Teleport = teleportRequestShortId != 0;
		if (Teleport)
		{
			ManeuverTargetShortId = teleportRequestShortId;
			teleportRequestShortId = 0;
		}
    }

	/// <summary>
	/// Each step of the player's plane: it attacks the nearest enemy it knows (both guns while the
	/// enemy is in the main gun's range and no wall stands between), else it flies the path to a
	/// tile of the map it picks at random, with superspeed while it has the energy; now and then
	/// it presses its maneuver, as often as maneuverProbMap says for it.
	/// </summary>
	public void UpdatePlane()
	{
		UnitScript unit = UnitScript.localPlayerUnitScript;
		if (unit == null)
		{
			return;
		}

		UnitScript enemy = null;
		var known = new List<UnitScript>();
		GameClient.Instance.EntHand.GetKnownActiveEntities(known);
		foreach (UnitScript other in known)
		{
			if (unit.team.isEnemy(other.team) && !other.IsPleaseKillMe() && (enemy == null || (other.transform.position - Position).sqrMagnitude < (enemy.transform.position - Position).sqrMagnitude))
			{
				enemy = other;
			}
		}

		Vector3 target;
		if (enemy != null)
		{
			followPath.Clear();
			target = enemy.transform.position;
			GunMountInfo mainGun = unit.GetGunMounts().FirstOrDefault(mount => mount.group == GunGroup.Main);
			Fire = mainGun != null && (target - Position).magnitude < mainGun.GetEffectiveRange() && !IsWallIn(Position, target);
			SecondaryFire = Fire;
			SuperSpeed = false;
			ManeuverTargetShortId = enemy.shortId;
			SetLog("attacking " + enemy.templateName + " " + enemy.shortId);
		}
		else
		{
			Fire = SecondaryFire = false;
			if (followPath.Count > 0 && (followPath[0] - Position).magnitude < spawnGrid.CellSize)
			{
				followPath.RemoveAt(0);
			}
			if (followPath.Count == 0 && spawnGrid != null)
			{
				var tiles = spawnGrid.EnumCellInfos().Where(cell => cell.Cell != null).ToList();
				Vector3 destination = tiles[Random.Range(0, tiles.Count)].Center;
				if (CalculatePath(Position, destination))
				{
					SetLog("at " + Position + " flying to " + destination);
				}
			}
			target = followPath.Count > 0 ? followPath[0] : Position + unit.transform.up;
			SuperSpeed = followPath.Count > 1 && unit.getEnergy() > 0.5f;
		}

		Vector3 toTarget = target - Position;
		float heading = Mathf.Atan2(toTarget.x, toTarget.y) * Mathf.Rad2Deg;
		Throttle = 1f;
		Rudder = Mathf.Clamp(Mathf.DeltaAngle(unit.currentRotation, heading) / 45f, -1f, 1f);
		GunRotation = heading;

		float probability = 0f;
		InventoryItem armor = unit.GetInventory() == null ? null : unit.GetInventory().Equipped.GetDefault(EquipmentSlot.Armor);
		ManeuverConfig maneuver = armor == null || armor.actions == null ? null : armor.actions.OfType<ManeuverConfig>().FirstOrDefault();
		// "flat180" is "flat", "dash_back" "dashback"
		if (maneuver != null)
		{
			maneuverProbMap.TryGetValue(new string(maneuver.name.Where(char.IsLetter).ToArray()), out probability);
		}
		Maneuver = Random.value < probability;
		UpdateCheat();
	}

	void SetLog(string text)
	{
		if (text != log)
		{
			log = text;
			Jot.Out("Autopilot", log);
		}
	}
	
	bool IsScenario(ServerRole role, string name = null)
	{
		// A null name matches any terrain with the given role.
		return GameClient.Instance != null && GameClient.Instance.CurrentTerrainConfig.role == role && (GameClient.Instance.CurrentTerrainConfig.name == name || name == null);
	}
	
	public bool IsWallIn(Vector3 pos, Vector3 target)
	{
		int mask = StaticLayers.GetLayerMask(GameLayer.Wall, EntityBucket.Client);
		var distance = (target - pos);
		// Casts only against client wall layers between the two points; a hit means the straight
		// line is blocked.
		RaycastHit2D ray = Physics2D.Raycast(pos, distance.normalized, distance.magnitude, mask);
		
		return ray.collider != null;
	}

	int GetPlaneLevel()
	{
		// Any null along the record chain yields level 0 instead of throwing.
		try
		{
			return GameClient.Instance.GetLocalPlayerRecord().currentPlaneRecord.level;
		}
		catch
		{
		}

		return 0;
	}

	public void DoPreLoginStuff(System.Action finishedCallback)
	{
		string username = CommandLine.LoginAs;
		string password = CommandLine.Password;
		string mail = CommandLine.Mail;

		Backend.IApiClient backend = GameClient.Instance.Persist.backendClient;

		// Signs the user up first only when a mail is given.
		if (!string.IsNullOrEmpty(mail))
		{
			var tLogin = backend.Login(username, password);
			tLogin.OnComplete += (_login) =>
			{
				// A failed login is taken as an unknown account and triggers sign-up with the same
				// credentials.
				if (tLogin.IsFaulted)
				{
					Jot.Out("trying to signup user", username, mail);
						var tSignup = backend.Signup(username, password, mail, null, null);
						tSignup.OnComplete += (_signup) =>
						{
							if (tSignup.IsFaulted)
							{
								Jot.Error(tSignup.Fault);
							}
							// Called whether sign-up succeeded or not, so the flow always
							// proceeds.
							finishedCallback();
						};
				}
				else
				{
					finishedCallback();
				}
			};
		}
		else
		{
			finishedCallback();
		}
	}

	public bool TryLogin(ref string username, ref string password)
	{
		// Needs autopilot mode plus both name and password; otherwise the caller's values stay
		// untouched.
		if (CommandLine.IsAutopilot && !string.IsNullOrEmpty(CommandLine.LoginAs) && !string.IsNullOrEmpty(CommandLine.Password))
		{
			username = CommandLine.LoginAs;
			password = CommandLine.Password;

			Jot.Out("Logging in as", username);
			return true;
		}

		return false;
	}

	public string Log()
	{
		return log;
	}

	/// <summary>
	/// A player who calls this pilot by name in chat gets it teleported to their plane.
	/// </summary>
	public void TryToReactToChat(int senderShortId, string username, string text)
	{
		PlayerRecord record = GameClient.Instance.GetLocalPlayerRecord();
		if (record != null && record.playerData != null && text != null && text.IndexOf(record.playerData.playerName, System.StringComparison.OrdinalIgnoreCase) >= 0)
		{
			teleportRequestShortId = senderShortId;
			SetLog("teleporting to " + username);
		}
	}
	
	public void LocalOnDrawGizmos()
	{
	}

	/// <summary>
	/// The tiles grid, which the server's later tiles go into; the walls are read from it when a
	/// path is planned.
	/// </summary>
	public void SetSpawnGrid(SpatialGrid<TerritoryTile> grid)
	{
		spawnGrid = grid;
		followPath.Clear();
	}
	
	void BuildCollisionGrid()
	{
		int size = spawnGrid.CellCount * numWalls;
		collisionGrid = new bool[size, size];
		for (int x = 0; x < size; x++)
		{
			for (int y = 0; y < size; y++)
			{
				TerritoryTile tile = spawnGrid.GetContents(new Point(x / numWalls, y / numWalls));
				collisionGrid[x, y] = tile == null || tile.walls != null && tile.walls[x % numWalls, y % numWalls];
			}
		}
	}
	
	/// <summary>
	/// The shortest way between the walls' cells from one point to the other, over the tiles the
	/// server sent, as followPath: a point a tile apart, and the end. False, and no path, when the
	/// end is a wall or off the tiles, or can't be reached.
	/// </summary>
	bool CalculatePath(Vector3 from, Vector3 to)
	{
		followPath.Clear();
		BuildCollisionGrid();
		Point start = GetWallCell(from), end = GetWallCell(to);
		if (!IsOpen(end))
		{
			return false;
		}
		var cameFrom = new Dictionary<Point, Point> { { start, start } };
		var open = new Queue<Point>();
		open.Enqueue(start);
		while (open.Count > 0 && !cameFrom.ContainsKey(end))
		{
			Point cell = open.Dequeue();
			foreach (Point step in gridSteps)
			{
				Point next = cell + step;
				if (IsOpen(next) && !cameFrom.ContainsKey(next))
				{
					cameFrom[next] = cell;
					open.Enqueue(next);
				}
			}
		}
		if (!cameFrom.ContainsKey(end))
		{
			return false;
		}
		int count = 0;
		for (Point cell = end; cell != start; cell = cameFrom[cell], count++)
		{
			if (count % numWalls == 0)
			{
				followPath.Insert(0, spawnGrid.GetCellCorner(new Point(0, 0), new Vector2(cell.x + 0.5f, cell.y + 0.5f) / numWalls));
			}
		}
		return true;
	}

	Point GetWallCell(Vector3 position)
	{
		Vector3 inGrid = spawnGrid.matrix.MultiplyPoint(position - spawnGrid.Center) * numWalls;
		return new Point(Mathf.FloorToInt(inGrid.x), Mathf.FloorToInt(inGrid.y));
	}

	bool IsOpen(Point cell)
	{
		return cell.x >= 0 && cell.y >= 0 && cell.x < collisionGrid.GetLength(0) && cell.y < collisionGrid.GetLength(1) && !collisionGrid[cell.x, cell.y];
	}
}
