using Lidgren.Network;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VeldeNia.Common;
using VeldeNia;

/// <summary>
/// Input state consumed by the player's unit under autopilot; most update hooks here do nothing.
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
	/// class and variant), a second apart, as a player pressing advance would.
	/// </summary>
	public void UpdateUI()
	{
		if (GameClient.Instance.ClientUIState != GameClient.ClientUIStateEnum.CharacterSelection || UGUIGenericLeftMenu.ActiveOne == null || Time.time < nextUIActionTime)
		{
			return;
		}
		nextUIActionTime = Time.time + 1f;
		UGUIGenericLeftMenu.ActiveOne.OnButtonAdvanceCb();
	}

    void UpdateCheat()
    {
    }

	public void UpdatePlane()
	{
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
		return string.Empty;
	}

	public void TryToReactToChat(int senderShortId, string username, string text)
	{
	}
	
	public void LocalOnDrawGizmos()
	{
	}

	public void SetSpawnGrid(SpatialGrid<TerritoryTile> grid)
	{
	}
	
	void BuildCollisionGrid()
	{
	}
	
	bool CalculatePath(Vector3 from, Vector3 to)
	{
		return false;
	}
}
