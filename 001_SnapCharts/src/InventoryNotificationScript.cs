/*
 * Builds and runs one pooled inventory popup for a single pending notification. Init reads the
 * notification, compares the new item's tier with the replaced item's tier, and fills the title,
 * the comparison icon and a rich-text message. The message holds a tier label, the name, ranked
 * stat differences and quick-swap hints. ShowIcon attaches the item art, either through ItemIcon
 * or as an instance spawned from the "Items" pool; HideIcon returns that instance. Update counts
 * lifetime, fades the popup out and calls Done, which hands it back to the manager. Awake must run
 * before Init, since Init uses the cached canvasGroup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using PathologicalGames;
using VeldeNia.Common;
using TMPro;
using UnityEngine;
using Inventory;

/// <summary>
/// Awake relies on this to fill the transform field, which is used for the layout rebuild and as
/// the id for this popup's tweens.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class InventoryNotificationScript : MonoBehaviour
{
    /// <summary>
    /// Set only in Init. It chooses the title, the title colour and whether the comparison icon can
    /// appear.
    /// </summary>
    public InventoryNotificationType Type { get; private set; }

    public TextMeshProUGUI Title;
    public TextMeshProUGUI Message;
    public Transform IconHolder;
    public ItemIcon ItemIcon;
    public GameObject ComparisonHolder;
    public UnityEngine.UI.Image ComparisonIcon;
    public Sprite BetterIconSprite;
    public Sprite WorseIconSprite;
    public UnityEngine.UI.Image WhiteFlash;

    /// <summary>
    /// Hides Component.transform with the RectTransform cached in Awake.
    /// </summary>
    [HideInInspector]
    public RectTransform transform;

    private InventoryItem item;
    private InventoryItem replacedItem;
    /// <summary>
    /// True only when there is an item and the local player unit allows it. When false, ShowIcon
    /// greys out the pool-spawned icon and Init skips the replacement stat diff.
    /// </summary>
    private bool isUsable;
    private CanvasGroup canvasGroup;
    /// <summary>
    /// Set only on ShowIcon's pool path. It is owned by this popup until HideIcon despawns it.
    /// </summary>
    private Transform spawnedItemIcon;

    /// <summary>
    /// Seconds since the last Init, compared in Update against the manager's lifetime for this
    /// popup.
    /// </summary>
    private float timeAlive;
    private bool fadingOut;

    public void Init(InventoryNotificationManager.PendingNotification notification)
    {
        Type = notification.type;
        item = notification.item;
        replacedItem = notification.replacedItem;
        // A missing local player unit counts as not usable.
        isUsable = (item != null) && UnitScript.localPlayerUnitScript != null && UnitScript.localPlayerUnitScript.AllowsItem(item);

        // Popups are reused, so an icon left over from the previous notification is returned to
        // its pool first.
        HideIcon();

        // With no item, the tier is 0 and the whole icon area (IconHolder's parent) is hidden.
        var tier = item != null ? item.GetTier() : 0;
        IconHolder.parent.gameObject.SetActive(item != null);

        // -1: item is worse than replaced
        //  0: item and replaced are same tier
        // +1: item is better than replaced
        var compareDelta = 0;
        // The comparison runs only when something was replaced. For example, tier 3 replacing tier
        // 2 gives +1, and equal tiers give 0.
        if (replacedItem != null)
        {
            if (tier > replacedItem.GetTier())
            {
                compareDelta = +1;
            }
            else if (tier == replacedItem.GetTier())
            {
                compareDelta = 0;
            }
            else
            {
                compareDelta = -1;
            }
        }

        // Show/hide the comparison icon.
        // For now we'll finesse this by reassigning the sprite each time. If it ever becomes
        // a problem we can create comparison icons on the notification state itself rather
        // than overwriting the sprite every time the notification is reused.
        ComparisonIcon.sprite = Type != InventoryNotificationType.Collected ? compareDelta > 0 ? BetterIconSprite : compareDelta < 0 ? WorseIconSprite : null : null;
        // The holder is shown only when a sprite was chosen, so it is never shown for Collected or
        // for equal tiers.
        ComparisonHolder.SetActive(ComparisonIcon.sprite != null);

        // Purchased and Full clear this below, so those types never get a tier label.
        var isShowingTier = notification.isShowingTier;

        string title;
        switch (Type)
        {
            case InventoryNotificationType.Collected:
                title = TextMachine.GetUI("notify_collected");
                break;
            case InventoryNotificationType.AutoInventoryReplace:
                title = TextMachine.GetUI("notify_auto_inventory_replace");
                break;
            case InventoryNotificationType.Equipped:
                // An Equipped item that is better than the item it replaced uses the auto-equipped
                // title.
                title = TextMachine.GetUI(compareDelta <= 0 ? "notify_equipped" : "notify_equipped_auto");
                break;
            case InventoryNotificationType.AutoEquipped:
                title = TextMachine.GetUI("notify_equipped_auto");
                break;
            case InventoryNotificationType.Consumed:
                title = TextMachine.GetUI("notify_consumed");
                break;
            case InventoryNotificationType.Purchased:
                title = TextMachine.GetUI("notify_purchased");
                isShowingTier = false;
                break;
            case InventoryNotificationType.Full:
                title = TextMachine.GetUI("notify_full");
                isShowingTier = false;
                break;
            default:
                // Types not listed here get a placeholder title.
                title = "???";
                break;
        }

        // Consumed gets its own colour and Full always gets the worse colour. Collected gets the
        // default colour. All other types are coloured by compareDelta: better, worse, or default
        // when equal.
        var title_color =
            Type == InventoryNotificationType.Consumed ? TextMachine.GetUI("notify_color_consumed") :
            Type != InventoryNotificationType.Full ? Type == InventoryNotificationType.Collected ? TextMachine.GetUI("notify_color_default") :
            compareDelta > 0 ? TextMachine.GetUI("notify_color_better") :
            compareDelta < 0 ? TextMachine.GetUI("notify_color_worse") :
            TextMachine.GetUI("notify_color_default") :
            TextMachine.GetUI("notify_color_worse");
        // The title text is a format template, and the colour string is passed in as its first
        // argument.
        Title.text = string.Format(title, title_color);

        var mb = new StringBuilder();

        // An enlarged white header holds the tier label and the name; it is closed at the end of
        // the header section.
        mb.Append("<size=+5><color=#ffffff>");
        // A negative tier suppresses the label even when the notification asks for it.
        isShowingTier &= tier >= 0;
        if (isShowingTier && item != null)
        {
            // An ultra-rare item shows its ultra-rare label and an elemental item its elemental
            // label; only other items show the numeric tier.
            mb.Append(item.IsUltraRare() ? TextMachine.GetUI("notify_ultrarare_short") :
                item.IsElemental() ? TextMachine.GetUI("notify_elemental_short") :
                string.Format(TextMachine.GetUI("notify_tier_short"),tier));
            mb.Append(" ");
        }
        // Full shows a description instead of a name. Otherwise an override display name takes
        // priority over the item's own name.
        if (Type == InventoryNotificationType.Full)
        {
            mb.Append(TextMachine.ReplaceInputActions(TextMachine.GetUI("notify_full_desc")));
        }
        else if (!string.IsNullOrEmpty(notification.overrideDisplayName))
        {
            mb.Append(notification.overrideDisplayName);
        }
        else if (item != null)
        {
            mb.Append(item.displayName);
        }
        mb.Append("</color></size>");

        // The stat diff needs two items of different definitions and a usable new item. A consumed
        // item lists its own effects instead.
        if (replacedItem != null && item != null && item.defId != replacedItem.defId && isUsable)
        {
            AddDiffDetailReplaced(mb);
        }
        else if (Type == InventoryNotificationType.Consumed)
        {
            AddDiffDetailConsumed(mb);
        }

        if (item != null)
        {
            // The quick-swap hints need the local player's current plane record; without one, no
            // hint is added.
            var playerRecord = GameClient.Instance.GetLocalPlayerRecord();
            var planeRecord = playerRecord != null ? playerRecord.currentPlaneRecord : null;
            if (planeRecord != null)
            {
                var stdInv = planeRecord.stdInv;
                var cargoButtonInputSwapIds = InventoryInput.cargoButtonInputSwapIds;
                var pos = stdInv.Find(item);
                // A hint is shown only when the item sits in a cargo slot that has a swap input
                // id.
                if (cargoButtonInputSwapIds != null && pos.IsValid && pos.location == InventoryLocation.Cargo && pos.index < cargoButtonInputSwapIds.Length)
                {
                    // Don't show the quick-swap hint if the item is an upgrade and desintation inventory is full
                    if (!item.IsUpgrade() || item.IsUpgrade() && planeRecord.playerClassConfig != null && planeRecord.ClientGetUpgradeCapUsed(item.GetStatIDOfUpgrade()) < planeRecord.playerClassConfig.GetUpgradeCap(item.GetStatIDOfUpgrade()))
                    {
                        // For upgrades, the hint also requires that the used cap for the upgrade's
                        // stat is below the class cap.
                        mb.Append(TextMachine.ReplaceInputActions(string.Format(TextMachine.GetUI("notify_quick_swap"), cargoButtonInputSwapIds[pos.index])));
                    }
                }

                // The undo hint points at the cargo slot where the replaced item now sits.
                if (replacedItem != null)
                {
                    pos = stdInv.Find(replacedItem);
                    if (cargoButtonInputSwapIds != null && pos.IsValid && pos.location == InventoryLocation.Cargo && pos.index < cargoButtonInputSwapIds.Length)
                    {
                        mb.Append(TextMachine.ReplaceInputActions(string.Format(TextMachine.GetUI("notify_quick_swap_undo"), cargoButtonInputSwapIds[pos.index])));
                    }
                }
            }
        }

        // Trim strips leading and trailing whitespace from the built message.
        Message.text = mb.ToString().Trim();

        // rebuild layout
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(transform);

        // A reused popup may have faded to alpha 0, so it is made opaque again. The timers are
        // reset last so Update starts a fresh lifetime.
        canvasGroup.alpha = 1;
        DoWhiteFlash();

        fadingOut = false;
        timeAlive = 0;
    }

    /// <summary>
    /// Callers run this after Init, since it reads item and isUsable. The ItemIcon component is
    /// used when assigned; otherwise a prefab named by the item's displayArtName is spawned from
    /// the "Items" pool.
    /// </summary>
    public void ShowIcon()
    {
        // blow away existing icon
        HideIcon();

        if (item == null)
        {
            return;
        }
        if (ItemIcon != null)
        {
            ItemIcon.SetItemWithStandardScaling(item, 1f);
            if (!isUsable)
            {
                SetIconAnimatorsEnabled(false);
                SetIconTint(new Color(0.5f, 0.5f, 0.5f, 0.9f));
            }
        }
        else
        {
            var pool = PoolManager.Pools["Items"];
            // If the pool has no prefab with that name, the holder stays empty.
            if (pool.prefabs.ContainsKey(item.displayArtName))
            {
                spawnedItemIcon = pool.Spawn(pool.prefabs[item.displayArtName]);

                // Need to do this to make the particle emission rates correct.
                spawnedItemIcon.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);

                spawnedItemIcon.SetParent(IconHolder);
                // Scale 55, offset (0, -4, 0), and a -45 degree tilt about the left axis place the
                // 3D item art inside the UI holder.
                spawnedItemIcon.localScale = Vector3.one * 55;
                spawnedItemIcon.localPosition = new Vector3(0, -1, 0) * 4;
                spawnedItemIcon.localRotation = Quaternion.AngleAxis(-45, Vector3.left);
                if (!isUsable)
                {
                    SetIconAnimatorsEnabled(false);
                    SetIconTint(new Color(0.5f, 0.5f, 0.5f, 0.9f));
                }
            }
        }
    }

    /// <summary>
    /// Caches the components that Init, Update and the tweens rely on.
    /// </summary>
    private void Awake()
    {
        transform = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
    }

    /// <summary>
    /// Runs when the pool despawns this popup, so a spawned icon never stays attached to an
    /// inactive popup.
    /// </summary>
    private void OnDespawned()
    {
        HideIcon();
    }

    /// <summary>
    /// Compares the short stats of the replaced item's config with those of the new item's config.
    /// Each difference becomes a line paired with a weight, and AddDiffDetail shows the
    /// highest-weighted lines first.
    /// </summary>
    private void AddDiffDetailReplaced(StringBuilder sb)
    {
        var oldConfig = SBConfig.Instance.GetItemConfig(replacedItem.defId);
        var newConfig = SBConfig.Instance.GetItemConfig(item.defId);
        var details = new List<KeyValuePair<string, float>>();

        var oldStats = new Dictionary<string, ItemConfig.StatModDescription>();
        var oldInvisibleStats = new HashSet<string>();
        oldConfig.GetShortStats(oldStats, oldInvisibleStats);

        var newStats = new Dictionary<string, ItemConfig.StatModDescription>();
        var newInvisbleStats = new HashSet<string>();
        newConfig.GetShortStats(newStats, newInvisbleStats);

        // Weight used when no ratio can be formed, either because the stat exists on only one side
        // or because the smaller value is zero.
        const float equalDefault = 2f;

        var statPlus = TextMachine.GetUI("notify_detail_plus");
        var statMinus = TextMachine.GetUI("notify_detail_minus");

        var statBetter = TextMachine.GetUI("notify_detail_better");
        var statWorse = TextMachine.GetUI("notify_detail_worse");
        var statInverseBetter = TextMachine.GetUI("notify_detail_inv_better");
        var statInverseWorse = TextMachine.GetUI("notify_detail_inv_worse");

        // old stat we have
        foreach (var kvp in oldStats)
        {
            var key = kvp.Key;

            // new stat we also have
            if (newStats.ContainsKey(key))
            {
                var oldStat = kvp.Value;
                var newStat = newStats[key];

                // Stats with equal values produce no line. Ceil rounds the delta up, so 2.3
                // becomes 3 and -2.7 becomes -2.
                var delta = newStat.statValue - oldStat.statValue;
                if (delta.IsZero())
                {
                    continue;
                }
                delta = Mathf.Ceil(delta);

                // Cooldown is phrased inversely, so a negative delta uses the "better" wording.
                var isCooldown = key == TextMachine.GetUI("item_stats_cooldown");

                var line = isCooldown
                    ? string.Format(delta < 0 ? statInverseBetter : statInverseWorse, delta, key)
                    : string.Format(delta > 0 ? statBetter : statWorse, delta, key);

                // The weight is the larger value divided by the smaller. For example, old 4 and
                // new 10 give 2.5. If the smaller value is zero, the weight is 2.
                float percentBetter;
                if (newStat.statValue > oldStat.statValue)
                {
                    percentBetter = !oldStat.statValue.IsZero() ? newStat.statValue / oldStat.statValue : equalDefault;
                }
                else
                {
                    percentBetter = !newStat.statValue.IsZero() ? oldStat.statValue / newStat.statValue : equalDefault;
                }

                // damage means a lot more than you'd think, so crank these up even higher
                if (key == TextMachine.GetUI("item_stats_damage"))
                {
                    // Damage lines are tripled, so a ratio of 2.5 ranks as 7.5.
                    percentBetter *= 3;
                }

                // Stats found only on the old item are added as a loss of their full value,
                // weighted 2.
                details.Add(new KeyValuePair<string, float>(line, percentBetter));
            }
            else
            {
                // they have a stat we don't
                details.Add(new KeyValuePair<string, float>(string.Format(statWorse, -kvp.Value.statValue, kvp.Key), equalDefault));
            }
        }

        // Stats found only on the new item are added as a gain of their full value, weighted 2.
        foreach (var kvp in newStats)
        {
            // new stat we have that they don't
            if (!oldStats.ContainsKey(kvp.Key))
            {
                var line = string.Format(statBetter, kvp.Value.statValue, kvp.Key);
                details.Add(new KeyValuePair<string, float>(line, equalDefault));
            }
        }

        foreach (var invisibleStat in oldInvisibleStats)
        {
            // They have an invisible stat we don't
            if (!newInvisbleStats.Contains(invisibleStat))
            {
                var line = string.Format(statMinus, invisibleStat);
                // A lost invisible stat weighs 4.99 and a gained one weighs 5. A gain therefore
                // sorts just ahead of a loss, and both sort ahead of ordinary ratios below 4.99.
                const float percentBetter = equalDefault + 2.99f;
                details.Add(new KeyValuePair<string, float>(line, percentBetter));
            }
        }

        foreach (var invisibleStat in newInvisbleStats)
        {
            // New invisible stat we have that they don't
            if (!oldInvisibleStats.Contains(invisibleStat))
            {
                var line = string.Format(statPlus, invisibleStat);
                const float percentBetter = equalDefault + 3f;
                details.Add(new KeyValuePair<string, float>(line, percentBetter));
            }
        }

        AddDiffDetail(sb, details);
    }

    /// <summary>
    /// Lists every effect of the consumed item. The weight of each line is the stat value itself,
    /// and each invisible effect is weighted 5.
    /// </summary>
    private void AddDiffDetailConsumed(StringBuilder sb)
    {
        var consumedConfig = SBConfig.Instance.GetItemConfig(item.defId);
        var details = new List<KeyValuePair<string, float>>();

        var consumedStats = new Dictionary<string, ItemConfig.StatModDescription>();
        var consumedInvisibleStats = new HashSet<string>();
        consumedConfig.GetShortStats(consumedStats, consumedInvisibleStats);

        var statPlus = TextMachine.GetUI("notify_detail_plus");

        var statBetter = TextMachine.GetUI("notify_detail_better");
        var statBetterPercent = TextMachine.GetUI("notify_detail_better_percent");

        // consumed stat effect we have
        foreach (var kvp in consumedStats)
        {
            // A resistance change is shown as a percentage. A value of 0.85 gives -10000 × -0.15 =
            // 1500, which rounds and divides to 15.
            var line = kvp.Value.isResistancesChange ? string.Format(statBetterPercent, Mathf.Round(-10000f * (kvp.Value.statValue - 1f)) / 100f, kvp.Key) : string.Format(statBetter, kvp.Value.statValue, kvp.Key);
            details.Add(new KeyValuePair<string, float>(line, kvp.Value.statValue));
        }

        foreach (var invisibleStat in consumedInvisibleStats)
        {
            // New invisible stat we have that they don't
            var line = string.Format(statPlus, invisibleStat);
            const float percentBetter = 5f;
            details.Add(new KeyValuePair<string, float>(line, percentBetter));
        }

        AddDiffDetail(sb, details);
    }

    /// <summary>
    /// Sorts the lines by weight, highest first, and appends at most MaxDiffDetail of them, each on
    /// a new line. For example, with a limit of 3 and 5 lines, it appends 3 lines plus " ...". An
    /// empty list adds nothing.
    /// </summary>
    private void AddDiffDetail(StringBuilder sb, List<KeyValuePair<string,float>> details)
    {
        if (details.Count > 0)
        {
            details.Sort((pair0, pair1) => pair1.Value.CompareTo(pair0.Value));
            var notificationManager = InventoryNotificationManager.Instance;
            for (var i = 0; i < notificationManager.MaxDiffDetail && i < details.Count; i++)
            {
                sb.Append('\n');
                sb.Append(details[i].Key);
            }
            if (notificationManager.MaxDiffDetail < details.Count)
            {
                sb.Append(" ...");
            }
        }
    }

    /// <summary>
    /// Affects only a pool-spawned icon; it returns early when no instance exists.
    /// </summary>
    private void SetIconAnimatorsEnabled(bool isEnabled)
    {
        if (spawnedItemIcon == null)
        {
            return;
        }

        var animators = spawnedItemIcon.GetComponentsInChildrenBFS<Animator>();
        for (int i = 0; i < animators.Count; i++)
        {
            animators[i].enabled = isEnabled;
        }
    }

    /// <summary>
    /// Sets _AddTint through a property block on each renderer under the spawned icon. Trail and
    /// particle renderers are skipped. HideIcon passes Color.clear to reset the tint.
    /// </summary>
    private void SetIconTint(Color tint)
    {
        if (spawnedItemIcon == null)
        {
            return;
        }
        var propBlock = new MaterialPropertyBlock();
        int tintPropId = Shader.PropertyToID("_AddTint");
        propBlock.Clear();
        var renderers = spawnedItemIcon.GetComponentsInChildrenBFS<Renderer>();
        for (int i = 0; i < renderers.Count; i++)
        {
            var renderer = renderers[i];
            if (renderer is TrailRenderer || renderer is ParticleSystemRenderer)
            {
                continue;
            }
            renderer.GetPropertyBlock(propBlock);
            propBlock.SetColor(tintPropId, tint);
            renderer.SetPropertyBlock(propBlock);
        }
    }

    /// <summary>
    /// Undoes everything ShowIcon changed (animators, tint, layer, transform, parent) before
    /// despawning. The pooled instance is therefore returned in a clean state for its next user.
    /// </summary>
    private void HideIcon()
    {
        if (spawnedItemIcon != null)
        {
            SetIconAnimatorsEnabled(true);
            SetIconTint(Color.clear);
            var pool = PoolManager.Pools["Items"];
            spawnedItemIcon.gameObject.SetLayerOnChildren(StaticLayers.Default);
            spawnedItemIcon.localScale = Vector3.one;
            spawnedItemIcon.localPosition = Vector3.zero;
            spawnedItemIcon.localRotation = Quaternion.identity;
            spawnedItemIcon.SetParent(null, false);
            pool.Despawn(spawnedItemIcon);
            spawnedItemIcon = null;
        }
    }

    /// <summary>
    /// Sets the flash to fully opaque, then fades it to 0 over the manager's flash time and curve.
    /// The tween id is this popup's transform.
    /// </summary>
    private void DoWhiteFlash()
    {
        var color = WhiteFlash.color;
        color.a = 1;
        WhiteFlash.color = color;

        var notificationManager = InventoryNotificationManager.Instance;
        WhiteFlash.DOFade(0, notificationManager.WhiteFlashTime).SetId(transform).SetEase(notificationManager.WhiteFlashCurve);
    }

    /// <summary>
    /// Once the fade has started, Update returns at the top, so the icon visibility sync below also
    /// stops for this popup.
    /// </summary>
    private void Update()
    {
        if (fadingOut)
        {
            return;
        }

        var notificationManager = InventoryNotificationManager.Instance;
        timeAlive += Time.deltaTime;
        if (timeAlive > notificationManager.GetNotificationLifetime(this))
        {
            // The flag ensures the fade tween is started only once per Init. Done runs when the
            // fade completes.
            fadingOut = true;

            // Hide the icon now if it's styled to fade out.
            HideIcon();

            DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0, notificationManager.FadeOutTime).SetId(transform).SetEase(notificationManager.FadeOutCurve).OnComplete(Done);
        }

        var containerAlpha = notificationManager.containerCanvasGroup.alpha;
        // Icons are shown only when the container is fully opaque, so a container alpha of 0.99
        // already hides them.
        var shouldBeVisible = containerAlpha >= 1;

        // Show/hide the icon depending on whether the container is visible. This allows controlling the visibility of everything in the notification panel without needing a custom shader.
        if (spawnedItemIcon != null)
        {
            var go = spawnedItemIcon.gameObject;
            if (go.activeSelf != shouldBeVisible)
            {
                go.SetActive(shouldBeVisible);
            }
        }
        if (ItemIcon != null)
        {
            var go = ItemIcon.gameObject;
            if (go.activeSelf != shouldBeVisible)
            {
                go.SetActive(shouldBeVisible);
            }
        }
    }

    /// <summary>
    /// Calls Kill on the ItemIcon, if one is assigned, then asks the manager to remove this popup.
    /// </summary>
    private void Done()
    {
        if (ItemIcon != null)
        {
            ItemIcon.Kill();
        }
        InventoryNotificationManager.Instance.RemoveNotification(this);
    }
}
