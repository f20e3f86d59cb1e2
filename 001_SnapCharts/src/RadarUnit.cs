/*
 * Pairs a game entity with a pooled radar marker and drives how that marker looks and animates.
 * Units come from a static pool through GetRadarUnit and go back through PutRadarUnit, which
 * resets them. Show and Hide run DOTween tweens whose id is the unit itself, so DOTween.Kill(this)
 * cancels whichever animation is running. Hide finishes in CompleteHide, which deactivates
 * markerTrf. The title, subtitle, progress arc and animator are reached through markerIndex, and a
 * territory is found by terrain elevation.
 */
using DG.Tweening;
using VeldeNia.Common;
using System.Collections.Generic;
using UnityEngine;
using TDYR;

public class RadarUnit
{
	public enum DisplayTypeEnum
	{
		Enemy, Quest, Player, Portal, Building, LootBag, DungeonMarker
	}

#region Pooling
	/// <summary>
	/// Shared static pool used as a stack: the unit added last is the next one handed out.
	/// </summary>
	static List<RadarUnit> runit_pool = new List<RadarUnit>();

	public static RadarUnit GetRadarUnit()
	{
		// Taking from the end avoids shifting the list. An empty pool creates a fresh unit, whose
		// shortId starts at 0, while a recycled unit has -1.
		int last_index = runit_pool.Count;
		if (last_index > 0)
		{
			RadarUnit res = runit_pool[last_index-1];
			runit_pool.RemoveAt(last_index-1);
			return res;
		}
		return new RadarUnit();
	}

	public static void PutRadarUnit(RadarUnit runit)
	{
		// Dropping references keeps pooled units from holding entities or transforms alive.
		runit.entity = null;
		runit.transform = null;
		runit.shortId = -1;
		runit.pointingDirection = Vector2.zero;
		runit.pointingAngle = 0f;
		runit.pointingDistance = 0f;
		runit.markerTrf = null;
		runit.markerIndex = null;
		runit.innerArt = null;
		runit.isOffscreen = false;
		runit.shown = false;
		runit.shownTime = 0f;
		runit.isHiding = false;
		runit.offset = Vector3.zero;
		runit.displayType = DisplayTypeEnum.Enemy;
		// Killing without completing means a pending Hide OnComplete (CompleteHide) never runs on
		// a pooled unit.
		DOTween.Kill(runit, false);
		runit_pool.Add(runit);
	}
#endregion

	public DisplayTypeEnum displayType;
	public Entity entity;
	public Transform transform;
	public int shortId;

	/// <summary>
	/// Portals give their refreshed Title. Player-team units use the remote player's flair label
	/// when that data exists, otherwise their own label. An entity of the wrong type gives an empty
	/// string.
	/// </summary>
	public string GetDescription()
	{
		if (this.displayType == DisplayTypeEnum.Portal)
		{
			Portal p = this.entity as Portal;
			if (p == null) { return string.Empty; }
			p.UpdateText();
			return p.Title;
		}
		else
		{
			UnitScript u = this.entity as UnitScript;
			if (u == null) { return string.Empty; }
			if (u.team == Team.playerTeam)
			{
				RemotePlayerData data = GameClient.Instance.GetPlayerData(u.playerAccountId);
				if (data != null) { return data.GetLabelWithFlair(u); }
				else { return u.GetLabelText(); }
			}
			else { return u.GetLabelText(); }
		}
	}

	public bool IsFriend()
	{
		if (this.displayType != DisplayTypeEnum.Player) { return false; }

		UnitScript u = this.entity as UnitScript;
		if (u == null) { return false; }		
		// An invalid account id returns false before the friend list is asked.
		if (!u.playerAccountId.IsValid) { return false; }

		return GameClient.Instance.friendList.IsFriendByAccountId(u.playerAccountId);
	}

	/// <summary>
	/// Returns null unless the server role is World, and also when the territory list is empty. The
	/// first territory whose inclusive [min,max] range holds the elevation wins. With [0,10] and
	/// [10,20], elevation 10 picks the first.
	/// </summary>
	public static TerritoryConfig GetTerritoryConfigAt(Vector3 pos)
	{
		var terrain_config = GameClient.Instance.CurrentTerrainConfig;
		if (terrain_config.role != ServerRole.World) { return null; }

		float elevation = terrain_config.GetElevation(pos);
		TerritoryConfig its = null;
		TerritoryConfig lowest = null;
		foreach ( TerritoryConfig tc in terrain_config.territories )
		{
			// The strict comparison keeps the earlier territory when two share a minimum. This
			// only matters when nothing matched, and then the loop has seen every entry.
			if ( lowest == null || lowest.minElevation > tc.minElevation ) { lowest = tc; }
			if ( tc.minElevation <= elevation && elevation <= tc.maxElevation )
			{
				its = tc;
				break;
			}
		}

		// Default to the territory with the lowest min elevation
		if ( its == null ) { its = lowest; }
		return its;
	}

	public TerritoryConfig GetTerritoryConfig()
	{
		if (this.displayType != DisplayTypeEnum.Player) { return null; }
		UnitScript u = this.entity as UnitScript;
		if (u == null) { return null; }
		return GetTerritoryConfigAt(u.transform.position);
	}

	/// <summary>
	/// Both anchors must exist. Left puts the title at LeftAnchor with right-aligned text, so the
	/// text extends leftward from it. The subtitle is realigned but not moved.
	/// </summary>
	public void Align(bool isLeft)
	{
		if (markerIndex == null) { return; }
		if (markerIndex.LeftAnchor == null || markerIndex.RightAnchor == null) { return; }
		if (isLeft)
		{
			markerIndex.Title.transform.localPosition = markerIndex.LeftAnchor.localPosition;
			markerIndex.Title.alignment = TextAlignment.Right;
			markerIndex.Title.anchor = TextAnchor.LowerRight;
			if (markerIndex.SubTitle != null)
			{
				markerIndex.SubTitle.alignment = TextAlignment.Right;
				markerIndex.SubTitle.anchor = TextAnchor.MiddleRight;
			}
		}
		else
		{
			markerIndex.Title.transform.localPosition = markerIndex.RightAnchor.localPosition;
			markerIndex.Title.alignment = TextAlignment.Left;
			markerIndex.Title.anchor = TextAnchor.LowerLeft;
			if (markerIndex.SubTitle != null)
			{
				markerIndex.SubTitle.alignment = TextAlignment.Left;
				markerIndex.SubTitle.anchor = TextAnchor.MiddleLeft;
			}
		}
	}

	public void AlignAltTitle()
	{
		if (markerIndex == null) { return; }
		if (markerIndex.AltTitle != null)
		{
			markerIndex.AltTitle.transform.rotation = markerIndex.Title.transform.rotation;
		}
	}

	public void SetTitle(string title)
	{
		if (markerIndex == null)
		{
			// Errors are logged only while the marker is shown, so hidden markers skip silently.
			if(this.shown) Jot.Error("No markerIndex on marker " + entity + " " + markerTrf + "title:" + title);
			return;
		}

		if (this.markerIndex.Title == null)
		{
			if(this.shown) Jot.Error("No title on marker " + entity + " " + markerTrf + "title:" + title);
			return;
		}

		// Text is assigned only when it differs.
		if (this.markerIndex.Title.text != title)
		{
			this.markerIndex.Title.text = title;
		}
	}

	public void SetSubTitle(string subTitle)
	{
		// Keeps the current colour; a missing markerIndex or SubTitle is reported by the
		// two-argument form.
		SetSubTitle(subTitle, (this.markerIndex != null && this.markerIndex.SubTitle != null) ? this.markerIndex.SubTitle.color : Color.white);
	}

	/// <summary>
	/// Unlike SetTitle, this logs even when hidden. The colour is applied even if the text is
	/// unchanged.
	/// </summary>
	public void SetSubTitle(string subTitle, Color col)
	{
		if (markerIndex == null)
		{
			Jot.Error("No subtitle markerIndex on marker " + this.entity + " " + this.markerTrf + "title:" + subTitle);
			return;
		}

		if (this.markerIndex.SubTitle == null)
		{
			Jot.Error("No title on marker " + this.entity + " " + this.markerTrf + "title:" + subTitle);
			return;
		}

		if (this.markerIndex.SubTitle.text != subTitle)
		{
			this.markerIndex.SubTitle.text = subTitle;
		}

		this.markerIndex.SubTitle.color = col;
	}

	public bool HasSubTitle()
	{
		if (markerIndex == null) { return false; }
		if (this.markerIndex.SubTitle == null) { return false; }
		// Whitespace-only text still counts as a subtitle.
		return !string.IsNullOrEmpty(this.markerIndex.SubTitle.text);
	}

	public void SetAltTitle(string altTitle)
	{
		if (markerIndex == null)
		{
			Jot.Error("No altTitle markerIndex on marker " + this.entity + " " + this.markerTrf + "title:" + altTitle);
			return;
		}

		if (this.markerIndex.AltTitle == null)
		{
			Jot.Error("No title on marker " + this.entity + " " + this.markerTrf + "title:" + altTitle);
			return;
		}

		if (this.markerIndex.AltTitle.text != altTitle)
		{
			this.markerIndex.AltTitle.text = altTitle;
		}
	}

	public void DoNewQuestEnemyThing()
	{
		// Only quest markers that are not yet shown get the bump animation and sound.
		if (this.displayType != DisplayTypeEnum.Quest) { return; }
		if (this.shown) { return; }
		if (this.markerIndex.Animator == null)
		{
			Jot.Error("Null animator " + this.entity + " " + this.markerTrf + " " + this.displayType);
			return;
		}
		this.markerIndex.Animator.ResetTrigger("PlayBump");
		this.markerIndex.Animator.SetTrigger("PlayBump");
		Audio.PlaySoundAndForget("New mission pop up appear");
	}

	public void SetProgress(float factor)
	{
		if (markerIndex == null) { return; }
		if (this.markerIndex.Progress == null) { return; }
		// A factor of zero or less hides the arc. The arc starts at π/2 and sweeps 2π·factor, so
		// 0.25 gives an end of π, a quarter turn. Factors are not clamped.
		if (factor <= 0f)
		{
			this.markerIndex.Progress.gameObject.SetActive(false);
			return;
		}
		this.markerIndex.Progress.gameObject.SetActive(true);
		this.markerIndex.Progress.StartAngle = Mathf.PI / 2.0f;
		this.markerIndex.Progress.EndAngle = Mathf.PI / 2.0f + Mathf.PI * 2.0f * factor;
		this.markerIndex.Progress.RefreshNow();
	}

	public void Show(Vector2 direction)
	{
		// Returns early while shown, including during a hide, because shown stays true until
		// CompleteHide.
		if (this.shown) { return; }

		this.markerTrf.gameObject.SetActive(true);

		// Completing any leftover tween snaps its target to its final value before the new one
		// starts.
		DOTween.Kill(this, true);
		if (SBConfig.Instance.GetGlobalConfig().radarFadeNotSweep)
		{
			if (markerIndex != null && markerIndex.ScaleTransform != null)
			{
				markerIndex.ScaleTransform.localScale = Vector3.zero;
				// Fade mode grows the marker from zero to full scale over 0.4s.
				markerIndex.ScaleTransform.DOScale(Vector3.one, 0.4f).SetId(this).SetEase(Ease.OutCirc);
			}
		}
		else if (direction.sqrMagnitude > 0f)
		{
			// Sweep mode starts the marker 3 units out along the normalized direction and eases it
			// back to zero. A zero direction skips this.
			this.offset = direction.normalized.XYZ() * 3f;
			DOTween.To(()=>this.offset, x=>this.offset = x, Vector3.zero, 0.4f).SetId(this).SetEase(Ease.OutCirc);
		}

		if (innerArt != null)
		{
			ArtInfo ai = innerArt.GetComponent<ArtInfo>();
			if (ai != null)
			{
				for (int i=0;i<ai.particleHolders.Length;i++)
				{
					if (ai.particleHolders[i] == null) { continue; }
					ai.particleHolders[i].OnDisable();
				}
			}
		}

		// NewQuestPopUp
		if (this.displayType == DisplayTypeEnum.Quest)
		{
			// Only quests shown within 0.5s of spawnedTime bump. This runs before shown is set,
			// because DoNewQuestEnemyThing returns early once shown is true.
			if(Time.time - this.spawnedTime < 0.5f)
			{
				this.DoNewQuestEnemyThing();
			}
		}

		this.shown = true;
	}

	public void Hide()
	{
		if (this.shown == false) { return; }
		// isHiding stops a second Hide from restarting the tween.
		if (isHiding) { return; }

		if (markerIndex != null && markerIndex.Animator != null && displayType == DisplayTypeEnum.Quest)
		{
			markerIndex.Animator.SetBool("IsSmall", false);
		}

		this.isHiding = true;
		// Sweep mode slides the marker 3 units out along pointingDirection. A zero direction
		// normalizes to zero, so the marker stays put and only the delay applies.
		Vector3 dir = this.pointingDirection.normalized.XYZ() * 3f;

		// Completing a running Show tween first makes scale or offset start from its finished
		// value.
		DOTween.Kill(this, true);
		// In fade mode without a ScaleTransform no tween is started, so the hide completes at
		// once.
		if (SBConfig.Instance.GetGlobalConfig().radarFadeNotSweep)
		{
			if (markerIndex != null && markerIndex.ScaleTransform != null)
			{
				markerIndex.ScaleTransform.DOScale(Vector3.zero, 0.3f).SetId(this).SetEase(Ease.InCirc).OnComplete(()=>
				{
					CompleteHide();
				});
			}
			else
			{
				CompleteHide();
			}
		}
		else
		{
			DOTween.To(()=>this.offset, x=>this.offset = x, dir, 0.3f).SetId(this).SetEase(Ease.InCirc).OnComplete(()=>
			{
				CompleteHide();
			});
		}
	}

	/// <summary>
	/// Restores the hidden state that Show expects. markerTrf must be set here, and in Show.
	/// </summary>
	public void CompleteHide()
	{
		DOTween.Kill(this);
		this.shownTime = 0.0f;
		this.offset = Vector3.zero;
		this.isHiding = false;
		this.shown = false;
		this.markerTrf.gameObject.SetActive(false);
	}

	/// <summary>
	/// Driven by the Show and Hide sweep tweens and read through GetOffset.
	/// </summary>
	public Vector3 offset = Vector3.zero;
	public Vector3 GetOffset()
	{
		return offset;
	}

	public void SetOffset(Vector3 val)
	{
		this.offset = val;
	}

	public override string ToString()
	{
		if(this.entity == null){
			return "[null]";
		} else {

			return this.GetDescription();
		}
	}

	public Vector2 pointingDirection;
	public float pointingAngle;
	public float pointingDistance;
	public Transform markerTrf;
	public MarkerIndex markerIndex;
	public Transform innerArt;
	public Bounds innerArtBounds;
	public bool isOffscreen;
	public bool shown;
	public float shownTime;
	/// <summary>
	/// Compared with Time.time in Show to decide whether a quest marker bumps.
	/// </summary>
	public float spawnedTime;
	public bool isHiding;
}
