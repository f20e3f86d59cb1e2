/*
 * A plane-selection list row, set up in one of three modes: a plane with a 3D icon and a
 * description, an empty "new plane" slot, or a store buy slot. The static helpers are shared with
 * other menus. GetArt resolves which art to spawn for a class and variant. SetupPlaneIcon spawns
 * that art from the "Planes" pool and adapts it for display in UI: orientation, size, sorting,
 * tint and decoration. TeardownPlaneIcon reverses those changes and despawns the icon.
 * PlaneShortDescriptionText builds the row text from the fields that Setup fills in.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Smooth.Algebraics;
using VeldeNia.Common;

public class UGUIPlaneListItem : UGUIBase
{
    public const float PLANE_SCALE_LARGE = 6.0f;
    /// <summary>
    /// SetupPlaneIcon switches the art to high poly when its scale is at least this value. The
    /// row's 0.3 stays low poly, while 2.2 and PLANE_SCALE_LARGE go high poly.
    /// </summary>
    public const float PLANE_SCALE_HIGH_POLY = 2.0f;

    public PlayerClassConfig ClassConfig;
    public VariantConfig VariantConfig;
    public bool IsLocked;
    public string CharacterId;
    public PlaneRecord Plane;
    public string StoreId;
    public StoreSection StoreSection;
    public StoreProduct StoreProduct;
    public StoreShelveItem StoreItem;
    public TextureCatalog LiveryTexCatalog;

    public Image LockIcon;
    /// <summary>
    /// Applied as an additive tint only when its alpha is above zero; callers pass Color.clear
    /// (alpha 0) for no tint.
    /// </summary>
    public Color LockedIconTint = new Color(0.3f, 0.3f, 0.3f, 1);
    public Text DescriptionField;
    public RectTransform IconParent;
    public RawImage IconRaw;
    /// <summary>
    /// Recomputed on every read from the current Plane and VariantConfig, so it follows whatever
    /// the last Setup call stored.
    /// </summary>
    public Decoration PlaneDecoration {
        get {
            return Decoration.GetPlaneOrDefaultDecoration(Plane, VariantConfig, SBConfig.Instance);
        }
    }

    public Image NewPlaneIcon;

    /// <summary>
    /// Passes a null variant, so GetArt falls back to the class's default variant.
    /// </summary>
    public void Setup(int index, PlayerClassConfig classConfig, PlaneRecord plane, string characterId, bool isLocked, Action<UGUIEvent, int> cb) {
        Setup(index, classConfig, null, plane, characterId, isLocked, cb);
    }

    public void Setup(int index, PlayerClassConfig classConfig, VariantConfig variantConfig, PlaneRecord plane, string characterId, bool isLocked = false, Action<UGUIEvent, int> cb = null) {
        base.Setup(index, cb);
        // Clearing StoreId keeps a reused row from still looking like a buy slot.
        StoreId = null;
        this.ClassConfig = classConfig;
        this.VariantConfig = variantConfig;
        this.Plane = plane;
        this.CharacterId = characterId;
        this.IsLocked = isLocked;
        // This must come after the field assignments above, because PlaneShortDescriptionText
        // reads ClassConfig, VariantConfig, Plane and IsLocked.
        DescriptionField.text = PlaneShortDescriptionText();

        IconRaw.enabled = false;

        // This is below PLANE_SCALE_HIGH_POLY, so list rows get low-poly art.
        float planeScale = 0.29999998f;

        Decoration decoration = Decoration.GetPlaneOrDefaultDecoration(plane, variantConfig, SBConfig.Instance);
        // Locked rows get LockedIconTint. Unlocked rows pass Color.clear, whose zero alpha makes
        // SetupPlaneIcon skip tinting.
        Transform iconTrf = SetupPlaneIcon(IconParent, UGUIPlaneListItem.GetArt(classConfig, VariantConfig), 1, planeScale, isLocked ? LockedIconTint : Color.clear, decoration, classConfig.id);
		// This overwrites the centring offset SetupPlaneIcon applied with a fixed offset of -15 on
		// z.
		iconTrf.localPosition = new Vector3(0, 0, -15.0f);
        
        LockIcon.enabled = isLocked;
        // Moving the lock icon to the last sibling makes UI draw it over the plane icon spawned
        // under the row.
        LockIcon.transform.SetAsLastSibling();
        NewPlaneIcon.enabled = false;
    }

    /// <summary>
    /// A row for creating a new plane. There is no class, so no 3D icon is spawned and NewPlaneIcon
    /// is the only marker shown.
    /// </summary>
    public void SetupEmptySlot(int index, Action<UGUIEvent, int> cb = null) {
        base.Setup(index, cb);
        StoreId = null;
        this.ClassConfig = null;
        this.VariantConfig = null;
        this.CharacterId = null;
        this.IsLocked = false;
        DescriptionField.text = string.Format(TextMachine.GetUI("plane_select_titleformat"), TextMachine.GetUI("plane_select_newplane"));
        
        LockIcon.enabled = false;
        LockIcon.transform.SetAsLastSibling();
        NewPlaneIcon.enabled = true;
    }

    public void SetupBuySlot(int index, string storeId, StoreSection section, StoreProduct product, StoreShelveItem storeItem, Action<UGUIEvent, int> cb = null)
    {
        base.Setup(index, cb);
        // A non-null StoreId is what distinguishes this mode from the other two Setup paths, which
        // both clear it.
        StoreId = storeId;
        this.StoreSection = section;
        this.StoreProduct = product;
        this.StoreItem = storeItem;
        this.ClassConfig = null;
        this.VariantConfig = null;
        this.CharacterId = null;
        this.IsLocked = false;
        DescriptionField.text = string.Format(TextMachine.GetUI("plane_select_titleformat"), TextMachine.GetUI("plane_select_buyslot"));

        // Unlike the other setups, this one checks the icons for null, so a buy-slot prefab may
        // lack them.
        if (LockIcon != null)
        {
            LockIcon.enabled = false;
            LockIcon.transform.SetAsLastSibling();
        }
        if (NewPlaneIcon != null)
        {
            NewPlaneIcon.enabled = false;
        }
    }

    /// <summary>
    /// Resolution order: the given variant, else the class's default variant; then that variant's
    /// prefab, else the art of the class's unit config. Each failure logs an error and returns
    /// null.
    /// </summary>
    public static string GetArt(PlayerClassConfig classConfig, VariantConfig variant = null) {
        if (classConfig == null) {
            Jot.Error("No config to get plane art from");
            return null;
        }

        if (SBConfig.Instance == null) {
            Jot.Error("No config instance to get art from for class", classConfig.planeName);
            return null;
        }

        // Fallback to default
        if (variant == null) {
            variant = classConfig.GetDefaultVariant();
            if (variant == null) {
                Jot.Error("No config instance to get default variant art from for class", classConfig.planeName);
                return null;
            }
        }

        string res = variant.prefab;
        if (string.IsNullOrEmpty(res)) {
            UnitConfig unitConfig = SBConfig.Instance.FindUnitConfig(classConfig);
            if (unitConfig == null) {
                Jot.Error("No unit config instance to get default art from for class", classConfig.planeName);
                return null;
            } else {
                return unitConfig.art;
            }
        } else {
            return res;
        }
    }

    public static Transform SetupPlaneIcon(
        Transform parent, string art,
        float boundsStandard, float scale, Color tint,
        Decoration decoration, string liverySuffix)
    {
        var pool = PathologicalGames.PoolManager.Pools["Planes"];
        var props = new EntityMaterialPropertyBlock();
        // Item1 is the spawned transform and Item2 its ArtInfo, which may be null. Without an
        // ArtInfo, the size normalising, sorting, tint and decoration below are all skipped.
        var planeInstanceTuple = Entity.GetArtObject(art, pool, props, parent);
        if (planeInstanceTuple.Item2 != null) {
            planeInstanceTuple.Item2.SetHighPoly(scale >= PLANE_SCALE_HIGH_POLY);
        }
        var icon = planeInstanceTuple.Item1;
        icon.localPosition = Vector3.zero;
        // The base scale is 80 × scale; e.g. a row's 0.3 gives 24 before the bounds normalising
        // below.
        icon.localScale = Vector3.one * 80.0f * scale;
        // A fixed three-quarter view: 135° about the forward axis, then tilted -45° about the left
        // axis. The menus' Update methods reuse this formula with a time-based spin added.
        icon.localRotation = Quaternion.AngleAxis(-45, Vector3.left) * Quaternion.AngleAxis(135, Vector3.forward);
        icon.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);

        var effects = icon.GetComponentsInChildren<EffectControl>();
        foreach (var effect in effects)
        {
            effect.Amount = 0; // prevents it from showing up and getting stuck if we happen to spawn one in the middle of an effect
        }
        
        // Scale and center it
        ArtInfo planeInstanceArtInfo = planeInstanceTuple.Item2;
        if (planeInstanceArtInfo != null) {
            // Normalise the size so the largest x/y extent maps to boundsStandard. E.g. with
            // boundsStandard 1, scale 0.3 and an extent of 2, the scale goes 24 → 12. The > 0
            // check avoids dividing by zero for empty bounds.
            var maxSizeOfExistingUnscaledArt = Math.Max(planeInstanceArtInfo.bounds.extents.x, planeInstanceArtInfo.bounds.extents.y);
            if (maxSizeOfExistingUnscaledArt > 0) {
                var factor = boundsStandard / maxSizeOfExistingUnscaledArt;
                icon.localScale = icon.localScale * factor;
            }

            // Offsetting by the negated centre puts the art's centre at the parent's origin.
            icon.localPosition = -planeInstanceArtInfo.GetCenter();

            // Modify it's appearance for our usage here
            if (planeInstanceArtInfo.renderers != null && planeInstanceArtInfo.renderers.Length > 0)
            {
                for (int i = 0; i < planeInstanceArtInfo.renderers.Length; ++i)
                {
                    if (planeInstanceArtInfo.renderers[i] == null)
                        continue;

                    // Now apply necessary layers
                    planeInstanceArtInfo.renderers[i].sortingLayerName = "Ingame UI";
                    // TeardownPlaneIcon restores "Default" and order 0, so pooled planes reused
                    // elsewhere don't keep the UI sorting.
                    planeInstanceArtInfo.renderers[i].sortingOrder = 16960;
                }
            }

            // tint if required
            if (tint.a > 0 &&
                planeInstanceArtInfo.renderers != null && planeInstanceArtInfo.renderers.Length > 0)
            {
                // The same property block is reused for each renderer's tint and is then passed on
                // to ApplyDecoration.
                props.Clear();
                for (int i = 0; i < planeInstanceArtInfo.renderers.Length; ++i)
                {
                    if (planeInstanceArtInfo.renderers[i] == null)
                        continue;

                    props.ApplyAddTint(planeInstanceArtInfo.renderers[i], tint);
                }
            }

            // Decoration
            Entity.ApplyDecoration(planeInstanceArtInfo, decoration, props, AssetReferences.Instance.LiveryTextureCatalog, liverySuffix);

            planeInstanceArtInfo.Init();
        }

		// If the parent hides its content depending on scroll, it is given the icon so it controls
		// that icon's visibility.
		if (parent != null) {
			var scroll = parent.GetComponent<UGUIVisibilityDependsOnScroll>();
			if (scroll != null) {
				scroll.visibilityTarget = icon.gameObject;
			}
		}

		return icon;
    }

    /// <summary>
    /// Reverses SetupPlaneIcon: resets the transform, restores sorting, clears the additive tint,
    /// resets the layer and despawns the icon to the "Planes" pool. Null or inactive icons are left
    /// as they are and are not despawned.
    /// </summary>
    public static void TeardownPlaneIcon(Transform icon)
    {
        if (icon == null || !icon.gameObject.activeInHierarchy)  // Don't teardown an icon that's troubled with death.
            return;

        icon.localScale = Vector3.one;
        icon.localRotation = Quaternion.identity;
        icon.localPosition = Vector3.zero;
        var planeInstanceArtInfo = icon.GetComponent<ArtInfo>();
        if (planeInstanceArtInfo != null && planeInstanceArtInfo.renderers != null && planeInstanceArtInfo.renderers.Length > 0)
        {
            for (int i = 0; i < planeInstanceArtInfo.renderers.Length; ++i)
            {
                if (planeInstanceArtInfo.renderers[i] == null)
                    continue;
                planeInstanceArtInfo.renderers[i].sortingLayerName = "Default";
                planeInstanceArtInfo.renderers[i].sortingOrder = 0;
            }
        }


        if (planeInstanceArtInfo != null && planeInstanceArtInfo.renderers != null && planeInstanceArtInfo.renderers.Length > 0)
        {
            MaterialPropertyBlock props = new MaterialPropertyBlock();
            // The existing block is read first, so only _AddTint is overwritten (white with zero
            // alpha) and other per-renderer properties are kept.
            int addTintID = Shader.PropertyToID("_AddTint");
            props.Clear();
            for (int i = 0; i < planeInstanceArtInfo.renderers.Length; ++i)
            {
                if (planeInstanceArtInfo.renderers[i] == null)
                    continue;

                planeInstanceArtInfo.renderers[i].GetPropertyBlock(props);
                props.SetColor(addTintID, new Color(1f, 1f, 1f, 0f));
                planeInstanceArtInfo.renderers[i].SetPropertyBlock(props);
            }
        }


        icon.gameObject.SetLayerOnChildren(StaticLayers.Default);
        var pool = PathologicalGames.PoolManager.Pools["Planes"];
        pool.Despawn(icon);
    }

    // Return a short description of this plane
    public string PlaneShortDescriptionText()
    {
        string className;
        if (VariantConfig != null) {
            className = TextMachine.GetPlaneVariantName(ClassConfig.id, VariantConfig.id);
        } else {
            className = TextMachine.GetPlaneClassName(ClassConfig.id);
        }

        string planeTitle = string.Format(TextMachine.GetUI("plane_select_titleformat"), className);

        // Locked
        if (IsLocked == true)
        {
            // No plane record means the player doesn't own that plane yet - that's how we know it's a "preview" plane
            // If they don't own the preview plane and there is no variant, we let the plane define the unlock requirements
            // Otherwise, this is a preview and we will show the variant requirements in the else branch
            if (Plane == null && VariantConfig == null)
            {
                // Lookup required level for the specified plane
                var playerScore = GameClient.Instance.GetLocalPlayerRecord().playerData.highestLevels;
                var unlockConfigs = SBConfig.Instance.GetClassUnlockConfig().GetUnlocksForClass(ClassConfig.id);
                for (int i = 0; i < unlockConfigs.Count; i++)
                {
                    var unlocks = unlockConfigs[i];
                    for (int j = 0; j < unlocks.conditions.Length; ++j)
                    {
                        var condition = unlocks.conditions[j];
                        var reqPlaneClass = SBConfig.Instance.GetPlayerClassConfig(condition.classname);
                        // Conditions the player already meets are skipped, so the first unmet one
                        // decides the text.
                        if (condition.IsConditionMet(playerScore) == true)
                            continue;

                        if (reqPlaneClass != null)
                        {
                            // Format argument 0 is the required class name and argument 1 is the
                            // condition amount.
                            return planeTitle + string.Format("\n" + TextMachine.GetUI("plane_select_unlocks"), TextMachine.GetPlaneClassName(reqPlaneClass.id), condition.amount);
                        }
                    }
                }
            }
            else
            {
                return planeTitle;
            }
        }
        else if (Plane != null)
        {
            return planeTitle + "\n" + string.Format(TextMachine.GetUI("plane_select_shortdesc"), Plane.level);
        }
        else {
            return planeTitle;
        }

        // Reached by a locked preview when every condition is met or no unmet condition names a
        // known class.
        return planeTitle;
    }
}
