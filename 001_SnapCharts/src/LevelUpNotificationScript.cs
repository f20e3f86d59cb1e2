/*
 * Shows a level-up banner that slides in, flashes white, stays for Lifetime seconds and then fades
 * out. Show builds the text from the local player's plane record. It lists the level, the class's
 * leveling stat gains, and either the classes unlocked now or the closest upcoming unlock. Update
 * runs only while the component is enabled and counts the lifetime down. When the time runs out it
 * starts a fade, and the fade disables the component again on completion. Every tween uses the
 * transform as its id, so they can be killed together.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VeldeNia;
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS0109, CS0108

public class LevelUpNotificationScript : MonoBehaviour
{
	[HideInInspector] public new RectTransform transform;

	public Text Message;
	public Image WhiteFlash;
	public float Lifetime;

	public float SlideInOffset;
	public float SlideInTime;
	public AnimationCurve SlideInCurve;

	public float WhiteFlashTime;
	public AnimationCurve WhiteFlashCurve;
	
	public float FadeOutTime;
	public AnimationCurve FadeOutCurve;

	private CanvasGroup canvasGroup;
	private float timeLeft;
	private bool fadingOut;

	private bool initPositions;
	private Vector3 startPosition;
	/// <summary>
	/// The slide start and end points are computed on the first Show only and reused later, so a
	/// banner shown mid-slide still returns to its original place.
	/// </summary>
	private Vector3 endPosition;

	void Awake()
	{
		transform = GetComponent<RectTransform>();
		canvasGroup = GetComponent<CanvasGroup>();

		initPositions = false;
		canvasGroup.alpha = 0;

		// Starts disabled so Update does not count down or fade before the first Show.
		enabled = false;
	}

	public void Show(List<string> unlocks, List<PlayerClassConfig> unlockedNow)
	{
		enabled = true;
		canvasGroup.alpha = 1;
		// Stops tweens still running on the transform from a previous banner before restarting.
		transform.DOKill();

		// Gather data
		PlayerRecord localPlayerRecord = GameClient.Instance.GetLocalPlayerRecord();
		PlaneRecord planeRecord = localPlayerRecord.currentPlaneRecord;
		UnitScript unit = localPlayerRecord.entity as UnitScript;

		// Display
		RectTransform rectTransform = transform;
		StringBuilder sb = new StringBuilder();
		sb.Append(String.Format(TextMachine.GetUI("levelup_notify_header"), planeRecord.level));

		PlayerClassConfig config = SBConfig.Instance.GetPlayerClassConfig(planeRecord.planeClass);
        var mods = new List<string>();

		for (int i = 0; i < config.statMods.Length; i++)
		{
			StatMod sm = config.statMods[i];
			if (sm.leveling)
			{
				string statName = TextMachine.GetStatName(sm.name);
				if (sm.math == StatModMath.Multiply)
                {
                    // Multiply amounts are shown as a percentage gain, e.g. an amount of 1.05
                    // becomes 5 (after float rounding).
                    mods.Add(String.Format(TextMachine.GetUI("levelup_notify_stat_multiply"), statName, (sm.amount - 1f) * 100f));
				}
				else
				{
                    mods.Add(String.Format(TextMachine.GetUI("levelup_notify_stat_add"), statName, sm.amount));
				}
			}
		}

        if (mods.Count > 0)
        {
            sb.Append("\n");
            // Aggregate throws on an empty sequence, so both joins run only after a count check.
            sb.Append(mods.Aggregate((i, j) => i + ", " + j));
        }

        if (unlockedNow.Count > 0)
        {
            var names = unlockedNow.Select(config2 => {
                return TextMachine.GetPlaneClassName(config2.id);
            });

            string aggregateNames = names.Aggregate((i, j) => i + ", " + j);

            sb.Append("\n");
            sb.Append(String.Format(TextMachine.GetUI("levelup_notify_unlock_done"), aggregateNames));
        }
        else
        {
			// Look for upcoming plane unlocks
            var playerClassConfigDict = SBConfig.Instance.GetPlayerClassConfigs();
            var alreadyUnlocked = new List<string>();
            foreach (var config2 in playerClassConfigDict)
            {
                var playerClassConfig = config2.Value;
                // A class counts as already unlocked when its unlock item id is in the unlocks
                // list passed in.
                if (unlocks.Contains(playerClassConfig.unlockItemId))
                {
                    alreadyUnlocked.Add(playerClassConfig.id);
                }
            }

            ClassUnlocks unlockConfigRoot = SBConfig.Instance.GetClassUnlockConfig();
            
			{
				Dictionary<string, int> highestLevels = localPlayerRecord.playerData.highestLevels;
				string upcomingUnlock = null;
				float requiredLevel = -1;

                for (int i = 0; i < unlockConfigRoot.unlocks.Length; i++)
                {
                    ClassUnlock unlock = unlockConfigRoot.unlocks[i];
					if (!alreadyUnlocked.Contains(unlock.classToUnlock))
					{
						// This class (probably) has not been unlocked.
						// Check conditions.
						float planeLevelRequired = -1;
						bool allConditionsMet = true;
						bool relevantToThis = false;
						for (int j = 0; j < unlock.conditions.Length; j++)
						{
							UnlockCondition c = unlock.conditions[j];
							if (String.IsNullOrEmpty(c.classname))
							{
								continue;
							}
							if (c.classname == planeRecord.planeClass)
							{
								relevantToThis = true;
								// A condition on the current class is still pending while its
								// level is above the current level; if several exist, the last
								// pending one sets the requirement.
								if (c.amount > planeRecord.level)
								{
									// Not high enough - save amount
									planeLevelRequired = c.amount;
								}
							}
							else
							{
								// This isn't conditional on the current plane, so it's either met forever or not at all.
								if (!c.IsConditionMet(highestLevels))
								{
									// Not met - mark it.
									allConditionsMet = false;
									// A condition on another class that is not met rules this
									// unlock out entirely, so the rest of its conditions are
									// skipped.
									break;
								}
							}
						}

						// Save this was the lowest required, if applicable.
						if (allConditionsMet && planeLevelRequired > 0)
						{
							// Keeps the unlock with the lowest required level, e.g. candidates
							// needing levels 8 and 6 leave 6.
							if (upcomingUnlock == null || planeLevelRequired < requiredLevel)
							{
								requiredLevel = planeLevelRequired;
								upcomingUnlock = unlock.classToUnlock;
							}
						}
						else if (relevantToThis)
						{
							// If all conditions are met, something weird happened?
							// Otherwise, don't bother.
							if (allConditionsMet)
							{
								// Reached when the unlock depends on the current class, all its
								// conditions are met and no level is pending, yet the class was
								// not in the unlocked list.
								VeldeNia.Common.Jot.Error("Unexpected unlock situation for", unlock.classToUnlock);
							}
						}
					}
				}
                
                if (upcomingUnlock != null)
				{
					string planeClassName = TextMachine.GetPlaneClassName(upcomingUnlock);
					
					float levelNeeded = requiredLevel - planeRecord.level;
					sb.Append("\n");
					// At level 5 with a requirement of 6 the needed gap is 1 and the singular text
					// is used; at level 4 the gap is 2 and the plural text is used.
					sb.Append(String.Format(TextMachine.GetUI(levelNeeded == 1 ? "levelup_notify_unlock_upcoming_singular" : "levelup_notify_unlock_upcoming"), levelNeeded, planeClassName));
				}
			}
                        
		}

		Message.text = sb.ToString().Trim();
		// The layout is rebuilt right away so rect.width already fits the new text when the slide
		// start is worked out below.
		LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);

		timeLeft = Lifetime;
		fadingOut = false;

		if (!initPositions)
		{
			startPosition = rectTransform.localPosition;
			// Starting point is the full banner width plus SlideInOffset to the left, so the
			// banner begins fully off its resting spot.
			startPosition.x -= rectTransform.rect.width + SlideInOffset;
			
			endPosition = rectTransform.localPosition;

			initPositions = true;
		}

		transform.localPosition = startPosition;

		transform.DOLocalMove(endPosition, SlideInTime).SetEase(SlideInCurve).SetId(transform);

		DoWhiteFlash();
	}

	void Update()
	{
		if (fadingOut)
		{
			return;
		}

		// Time.deltaTime is scaled time, so the countdown follows Time.timeScale.
		timeLeft -= Time.deltaTime;
		if (timeLeft <= 0)
		{
			fadingOut = true;

			DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0, FadeOutTime).SetEase(FadeOutCurve).SetId(transform).OnComplete(() => {
				// On completion every tween with this transform as id is killed and Update stops
				// until the next Show.
				DOTween.Kill(transform);
				enabled = false;
			});
		}
	}

	private void DoWhiteFlash()
	{
		Color color = WhiteFlash.color;
		color.a = 1;
		WhiteFlash.color = color;

		DOTween.To(() => WhiteFlash.color.a, x => {
			Color c = WhiteFlash.color;
			c.a = x;
			WhiteFlash.color = c;
		}, 0, WhiteFlashTime).SetEase(WhiteFlashCurve).SetId(transform);
	}
}
