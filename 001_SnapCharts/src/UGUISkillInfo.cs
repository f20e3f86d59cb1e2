/*
 * Keeps a row of pooled skill-effect icons in step with a pilot's passive and triggered effects.
 * ShowAndUpdate runs every frame but only rebuilds when the pilot's dirty flag is set. On a
 * rebuild it keeps icons whose mod and timings still match an effect, despawns the rest, and
 * spawns icons for the effects left over. The items and icons lists grow and shrink together, one
 * transform per icon. Hide and Reset return everything to the UI pool.
 */
using UnityEngine;
using System.Collections.Generic;
using PathologicalGames;

public class UGUISkillInfo : MonoBehaviour
{
    public RectTransform Content;
    
    [SerializeField]
    RectTransform SkillIconPrefab;
    
    List<RectTransform> items;
    List<UGUISkillInfoIcon> icons;

    SpawnPool pool;

    /// <summary>
    /// Snapshot of one effect to display. All three times are null for passive effects, which have
    /// no bar.
    /// </summary>
    public class SkillEffectIcon
    {
        public SkillModConfig mod;
        public string icon;

        public float? timeStart;
        public float? timeExpires;
        public float? timeCooldownFinished;
    }

    void Awake()
    {
        // A pool named UI must be registered before this object wakes.
        pool = PoolManager.Pools["UI"];
        items = new List<RectTransform>();
        icons = new List<UGUISkillInfoIcon>();
    }

    void Reset()
    {
        foreach (RectTransform item in items)
        {
            // Unparenting before despawning takes the item out of the Content layout.
            item.SetParent(null, false);
            pool.Despawn(item);
        }
        items.Clear();
        icons.Clear();
    }

    // Gets called per frame, so try to optimise outside `skillEffectIconsDirty`
    public void ShowAndUpdate(PlayerRecord playerRecord)
    {
        var pilot = playerRecord == null ? null : playerRecord.GetPilot();
        if (pilot == null)
        {
            Hide();
            return;
        }

        // Force refresh when reshowing
        if (!gameObject.activeSelf)
            pilot.skillEffectIconsDirty = true;

        // Enable display
        gameObject.SetActive(true);

        // Skip an update if not dirty
        if (!pilot.skillEffectIconsDirty)
            return;

        // Gather all current effects
        var effects = new List<SkillEffectIcon>();
        foreach (var passiveSei in pilot.passiveSkillEffectIcons)
        {
            // A passive effect is shown only while both of its volatile condition sets match.
            if (pilot.CheckVolatileConditionMatch(passiveSei.volatileConditions1, false) &&
                pilot.CheckVolatileConditionMatch(passiveSei.volatileConditions2, false))
            {
                effects.Add(new SkillEffectIcon
                {
                    mod = passiveSei.mod,
                    icon = passiveSei.icon,
                    timeStart = null,
                    timeExpires = null,
                    timeCooldownFinished = null,
                });
            }
        }

        foreach (var triggeredSei in pilot.triggeredSkillEffectIcons)
        {
            // A triggered effect stays visible until both its active time and its cooldown have
            // passed. For example, if it expires at 5 s and its cooldown ends at 8 s, it is
            // dropped from time 8 onward.
            if (triggeredSei.timeExpires <= Time.time && triggeredSei.timeCooldownFinished <= Time.time)
                continue; // drop if no longer visible

            effects.Add(new SkillEffectIcon
            {
                mod = triggeredSei.mod,
                icon = triggeredSei.icon,
                timeStart = triggeredSei.timeStart,
                timeExpires = triggeredSei.timeExpires,
                timeCooldownFinished = triggeredSei.timeCooldownFinished,
            });
        }

        // Look for stale/updated icons
        for (int i = 0; i < icons.Count; i++)
        {
            var iconObject = icons[i];
            var mod = iconObject.GetMod();
            
            bool found = false;
            for (int j = 0; j < effects.Count; j++)
            {
                var effect = effects[j];
                // Matching is by mod. An icon whose mod matches but whose timings differ is not
                // marked found, so it gets replaced unless another effect has the same mod with
                // equal timings.
                if (effect.mod == mod)
                {
                    // Effect found, refresh it if data is different
                    var seic = iconObject.GetSkillEffectIcon();
                    if (effect.timeStart == seic.timeStart &&
                        effect.timeExpires == seic.timeExpires &&
                        effect.timeCooldownFinished == seic.timeCooldownFinished)
                    {
                        // Exactly the same, so we're good!
                        effects.RemoveAt(j);
                        found = true;
                        break;
                    }
                }
            }

            // No change needed, move on
            if (found) continue;
            
            // No match found, it's stale, so we remove it
            RemoveIcon(iconObject, true);
            icons.RemoveAt(i);
            i--;
        }

        // Add new icons
        foreach (var effect in effects)
        {
            AddIcon(effect);
        }

        // Done! Hopefully we haven't dropped much FPS!
        pilot.skillEffectIconsDirty = false;
    }
    
    void AddIcon(SkillEffectIcon sei)
    {
        var item = pool.Spawn(SkillIconPrefab) as RectTransform;
        item.SetParent(Content, false);
        item.SetAsLastSibling();
        items.Add(item);

        UGUISkillInfoIcon icon = item.GetComponent<UGUISkillInfoIcon>();
        icon.Init(sei);
        icons.Add(icon);
    }
    
    void RemoveIcon(UGUISkillInfoIcon icon, bool selfRemove)
    {
        var item = icon.transform;
        item.SetParent(null, false);
        pool.Despawn(item);

        items.Remove(item);
        if (!selfRemove)
            icons.Remove(icon);
    }

    public void Hide()
    {
        // Returns early when already hidden with nothing spawned, so repeated calls each frame do
        // no work.
        if (!gameObject.activeSelf && items.Count == 0)
            return;
            
        // Disable display
        gameObject.SetActive(false);
        
        // Clear prefabs
        Reset();
    }
}
