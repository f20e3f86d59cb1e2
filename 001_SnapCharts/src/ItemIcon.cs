/*
 * Shows an inventory item's art under a holder transform, plus optional overlays for how it
 * compares to equipped gear and whether it is soulbound. SetItem and Render swap pooled art from
 * the Items pool; Refresh then rebuilds the overlays from the UI pool and toggles the art's
 * particle systems. RefreshComparisonIcon rebuilds only when comparisonResult changes.
 * UndoUnusableLook reads the old value, so it must run before that field is overwritten. Kill
 * returns every pooled piece and resets the icon for reuse.
 */
using DarkConfig;
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;

public class ItemIcon : MonoBehaviour
{
    public EntityMaterialPropertyBlock empb;
    private Transform ItemTrf;
    private Transform ComparisonTrf;
    private Transform SoulboundTrf;
    public Transform HolderTrf;
    public GameObject LockIcon;
    /// <summary>
    /// Starts as Same, which is also the result for a null item, so the first refresh with such an
    /// item changes nothing.
    /// </summary>
    private ComparisonResultEnum comparisonResult = ComparisonResultEnum.Same;
    private InventoryItem m_item;
    private bool inWorld;
    /// <summary>
    /// Layer given to overlays spawned later; set by SetLayer and reset to Default in Awake.
    /// </summary>
    private int usedLayer;

    static private string SoulboundPrefabName = "ItemSoulboundEffect";
    static private string BetterPrefabName = "ArrowGreen";
    static private string WorsePrefabName = "ArrowRed";
    static private string UnusablePrefabName = "ArrowUnusable";

    public enum ComparisonResultEnum
    {
        Same,
        Better,
        Worse,
        Unusable,
        None,
    }

    /// <summary>
    /// The lock icon and the holder are shown in turn: locking hides the item art and its overlays.
    /// </summary>
    public bool IsLocked
    {
        get { return LockIcon.activeSelf; }
        set
        {
            LockIcon.SetActive(value);
            HolderTrf.gameObject.SetActive(!value);
        }
    }

    void Awake()
    {
        usedLayer = StaticLayers.Default;

        // A holder is made at run time when none is assigned, with identity local placement, so
        // the setters below have a target.
        if (HolderTrf == null)
        {
            var go = new GameObject("Holder");
            HolderTrf = go.transform;
            HolderTrf.parent = transform;
            HolderTrf.localPosition = Vector3.zero;
            HolderTrf.localScale = Vector3.one;
            HolderTrf.localRotation = Quaternion.identity;
        }
    }

    public void SetItem(InventoryItem item, bool inWorld = false)
    {
        m_item = item;
        this.inWorld = inWorld;
        Render();
    }

    public void SetItemWithStandardScaling(InventoryItem item, float scaleMultiplier = 1f, bool inWorld = false)
    {
        // Skips all work, including the layer, scale and rotation, when the same item and world
        // flag are set again.
        if ( item == m_item && this.inWorld == inWorld )
        {
            return;
        }

        SetItem(item, inWorld);
        SetLayer(StaticLayers.tk2dUI);
        // E.g. scaleMultiplier 0.5 gives a uniform scale of 30; the -45 degree tilt is about
        // Vector3.left.
        SetLocalScale(Vector3.one * 60f * scaleMultiplier);
        SetLocalRotation(Quaternion.AngleAxis(-45f, Vector3.left));
    }

    public InventoryItem Item { get { return m_item; } }

    public void SetLocalOffset(Vector3 offset)
    {
        HolderTrf.localPosition = offset;
    }

    public void SetLocalScale(Vector3 scale)
    {
        HolderTrf.localScale = scale;
    }

    public void SetRotation(Quaternion rotation)
    {
        HolderTrf.rotation = rotation;
    }

    public void SetLocalRotation(Quaternion rotation)
    {
        HolderTrf.localRotation = rotation;
    }

    /// <summary>
    /// Requires m_item to be set. Art missing from the Items pool falls back to the UnknownArt
    /// prefab, with a warning.
    /// </summary>
    private void Render()
    {
        var artName = m_item.displayArtName;
        var poolItems = PoolManager.Pools["Items"];
        if (!poolItems.prefabs.ContainsKey(artName))
        {
            Jot.Warn("Art named " + artName + " not found in 'Items' pool for item icon " + gameObject);
            artName = "UnknownArt";
        }

        // The old art's unusable look is undone before it goes back to the pool, so the pooled
        // object keeps no tint or frozen animators.
        if (ItemTrf != null)
        {
            UndoUnusableLook();
            poolItems.Despawn(ItemTrf);
            ItemTrf = null;
        }

        ItemTrf = poolItems.Spawn(poolItems.prefabs[artName], Vector3.zero, Quaternion.identity, HolderTrf);
        // Copies the prefab's scale; the spawned transform sits under HolderTrf with zero local
        // position and identity rotation.
        ItemTrf.localScale = poolItems.prefabs[artName].localScale;
        ItemTrf.localPosition = Vector3.zero;
        ItemTrf.localRotation = Quaternion.identity;

        var ai = ItemTrf.GetComponent<ArtInfo>();
        ApplyExtra1Color(ai, m_item, ref empb);

        Refresh();
    }

    /// <summary>
    /// Does nothing unless both the art info and an item colour exist. empb is passed by ref, so a
    /// block made here is kept by the caller and reused; it is cleared first so no colour from
    /// earlier art remains.
    /// </summary>
    public static void ApplyExtra1Color(ArtInfo artInfo, InventoryItem item, ref EntityMaterialPropertyBlock empb)
    {
        if (artInfo != null && item.hasColor)
        {
            if (empb == null)
            {
                empb = new EntityMaterialPropertyBlock();
            }
            empb.Clear();

            var color = item.color;
            foreach (var renderer in artInfo.renderers)
            {
                if (renderer == null)
                {
                    continue;
                }
                empb.ApplyExtraColor1(renderer, color);
            }
        }
    }

    public void Refresh()
    {
        RefreshComparisonIcon();
        RefreshSoulboundIcon();
        RefreshParticleEffects();
    }

    /// <summary>
    /// Updates the item without respawning its art, so it suits only changes that keep the same
    /// art.
    /// </summary>
    public void RefreshWithItemUpdate(InventoryItem item, bool inWorld = false)
    {
        m_item = item;
        this.inWorld = inWorld;
        Refresh();
    }

    public void RefreshSoulboundIcon()
    {
        // The soulbound overlay is always despawned and spawned again, unlike the comparison
        // arrow, which stays while the result is unchanged.
        bool isSoulbound = m_item != null && m_item.soulbound;

        if (SoulboundTrf != null)
        {
            // Detached before despawn so the pooled overlay is not left under this icon.
            SoulboundTrf.SetParent(null, false);
            PoolManager.Pools["UI"].Despawn(SoulboundTrf);
            SoulboundTrf = null;
        }

        if (isSoulbound)
        {
            var pool = PoolManager.Pools["UI"];
            var prefab = pool.prefabs[SoulboundPrefabName];

            if (pool.prefabs[SoulboundPrefabName] != null)
            {
                // Scaled to 80% of the prefab and put on usedLayer so it draws with the item.
                SoulboundTrf = pool.Spawn(prefab, Vector3.zero, prefab.rotation, HolderTrf);
                SoulboundTrf.localScale = prefab.localScale * 0.8f;
                SoulboundTrf.localPosition = Vector3.zero;
                SoulboundTrf.localRotation = Quaternion.identity;
                SoulboundTrf.gameObject.SetLayerOnChildren(usedLayer);
            }
        }
    }

    public void RefreshComparisonIcon()
    {
        // Compared on every call, but the overlay is rebuilt only when the result differs from the
        // stored one.
        ComparisonResultEnum result = Compare(m_item);

        if (result == comparisonResult)
        {
            return;
        }
        // Must run before comparisonResult is replaced, because it checks the previous value.
        UndoUnusableLook();
        comparisonResult = result;

        if (ComparisonTrf != null)
        {
            ComparisonTrf.SetParent(null, false);
            PoolManager.Pools["UI"].Despawn(ComparisonTrf);
            ComparisonTrf = null;
        }

        // Items with result None, or in the Energy, Health, Quest and consumable slots, get no
        // arrow.
        if (m_item != null
              && result != ComparisonResultEnum.None
              && m_item.slot != EquipmentSlot.Energy
              && m_item.slot != EquipmentSlot.Health
              && m_item.slot != EquipmentSlot.Quest
              //skip consumables comparison
              && m_item.slot != EquipmentSlot.Consumable
              && m_item.slot != EquipmentSlot.ConsumableAction
           )
        {
            SetupComparisonIcon();
        }
    }

    /// <summary>
    /// Checks in order: null is Same, consumables are None, items the local player's unit does not
    /// allow are Unusable, and with no current plane inventory the result is Same. Otherwise the
    /// sign of CompareToEquipped decides, e.g. 3 gives Better and -1 gives Worse.
    /// </summary>
    public static ComparisonResultEnum Compare(InventoryItem item)
    {
        if (item == null)
        {
            return ComparisonResultEnum.Same;
        }

        if (item.slot == EquipmentSlot.Consumable
              || item.slot == EquipmentSlot.ConsumableAction)
        {
            return ComparisonResultEnum.None;
        }

        if (UnitScript.localPlayerUnitScript != null && !UnitScript.localPlayerUnitScript.AllowsItem(item))
        {
            return ComparisonResultEnum.Unusable;
        }

        var pr = GameClient.Instance.GetLocalPlayerRecord();
        if (pr == null || pr.currentPlaneRecord == null || pr.currentPlaneRecord.stdInv == null)
        {
            return ComparisonResultEnum.Same;
        }

        Inventory.StandardInventory stdInv = pr.currentPlaneRecord.stdInv;
        int result = 0;
        if (stdInv != null)
        {
            result = stdInv.CompareToEquipped(item);
        }
        if (result < 0)
        {
            return ComparisonResultEnum.Worse;
        }
        else if (result > 0)
        {
            return ComparisonResultEnum.Better;
        }
        else
        {
            return ComparisonResultEnum.Same;
        }
    }

    public void RefreshParticleEffects()
    {
        SetParticlesEnabled(inWorld);
    }

    /// <summary>
    /// Same, None and any unlisted value get no arrow. Unusable also freezes the item's animators
    /// and tints it with (0.5, 0.5, 0.5, 0.9).
    /// </summary>
    private void SetupComparisonIcon()
    {
        var uiPool = PoolManager.Pools["UI"];
        Transform prefab = null;
        switch (comparisonResult)
        {
            case ComparisonResultEnum.Unusable:
                prefab = uiPool.prefabs[UnusablePrefabName];
                break;

            case ComparisonResultEnum.Worse:
                prefab = uiPool.prefabs[WorsePrefabName];
                break;

            case ComparisonResultEnum.Better:
                prefab = uiPool.prefabs[BetterPrefabName];
                break;

            case ComparisonResultEnum.Same:
                prefab = null;
                break;
        }

        if (prefab != null)
        {
            ComparisonTrf = uiPool.Spawn(prefab, Vector3.zero, prefab.rotation, HolderTrf);
            ComparisonTrf.localScale = prefab.localScale * 0.8f;
            ComparisonTrf.localPosition = Vector3.zero;
            ComparisonTrf.localRotation = Quaternion.identity;
            ComparisonTrf.gameObject.SetLayerOnChildren(usedLayer);
        }

        if (comparisonResult == ComparisonResultEnum.Unusable)
        {
            SetAnimatorsEnabled(false);
            SetIconTint(new Color(0.5f, 0.5f, 0.5f, 0.9f));
        }
    }

    /// <summary>
    /// Undoes the frozen, greyed look that SetupComparisonIcon gives an unusable item.
    /// </summary>
    private void UndoUnusableLook()
    {
        // Acts only when the stored result is Unusable, the one case that changed animators and
        // tint.
        if (comparisonResult == ComparisonResultEnum.Unusable)
        {
            SetAnimatorsEnabled(true);
            SetIconTint(Color.clear);
        }
    }

    private void SetAnimatorsEnabled(bool isEnabled)
    {
        if (ItemTrf == null)
        {
            return;
        }

        // Searches the spawned art and all of its children.
        var animators = ItemTrf.GetComponentsInChildrenBFS<Animator>();
        for (int i = 0; i < animators.Count; i++)
        {
            animators[i].enabled = isEnabled;
        }
    }

    private void SetParticlesEnabled(bool isEnabled)
    {
        if (ItemTrf == null)
        {
            return;
        }

        var particleSystems = ItemTrf.GetComponentsInChildrenBFS<ParticleSystem>();
        for (int i = 0; i < particleSystems.Count; i++)
        {
            // Whole particle objects are switched on or off, so particles show only for icons
            // placed in the world.
            particleSystems[i].gameObject.SetActive(isEnabled);
        }
    }

    private void SetIconTint(Color tint)
    {
        if (ItemTrf == null)
        {
            return;
        }

        MaterialPropertyBlock mpb = new MaterialPropertyBlock();
        int addColorID = Shader.PropertyToID("_AddTint");
        mpb.Clear();

        Renderer renderer;
        var rendererList = ItemTrf.GetComponentsInChildrenBFS<Renderer>();
        for (int i = 0; i < rendererList.Count; i++)
        {
            renderer = rendererList[i];
            if (renderer == null)
            {
                continue;
            }

            // Trail and particle renderers are left untinted.
            if (renderer as TrailRenderer != null || renderer as ParticleSystemRenderer != null)
            {
                continue;
            }

            // The renderer's current block is read first, so other properties already set on it
            // are kept when _AddTint is written.
            renderer.GetPropertyBlock(mpb);
            mpb.SetColor(addColorID, tint);
            renderer.SetPropertyBlock(mpb);
        }
    }

    public void SetVisible(bool visible)
    {
        if (HolderTrf != null)
        {
            HolderTrf.gameObject.SetActive(visible);
        }
    }

    public void SetLayer(int layer)
    {
        // Stored so overlays spawned later use the same layer; pieces that already exist are
        // updated now.
        usedLayer = layer;

        if (ItemTrf != null)
        {
            ItemTrf.gameObject.SetLayerOnChildren(layer);
        }

        if (ComparisonTrf != null)
        {
            ComparisonTrf.gameObject.SetLayerOnChildren(layer);
        }

        if (SoulboundTrf != null)
        {
            SoulboundTrf.gameObject.SetLayerOnChildren(layer);
        }
    }

    public void Kill()
    {
        // The layer goes back to Default before the pieces return to their pools.
        SetLayer(StaticLayers.Default);

        // Uses the current comparisonResult, so it must run before that field is reset below.
        UndoUnusableLook();

        if (ItemTrf != null)
        {
            ItemTrf.SetParent(null, false);
            PoolManager.Pools["Items"].Despawn(ItemTrf);
            ItemTrf = null;
        }

        if (ComparisonTrf != null)
        {
            ComparisonTrf.SetParent(null, false);
            PoolManager.Pools["UI"].Despawn(ComparisonTrf);
            ComparisonTrf = null;
        }

        if (SoulboundTrf)
        {
            SoulboundTrf.SetParent(null, false);
            PoolManager.Pools["UI"].Despawn(SoulboundTrf);
            SoulboundTrf = null;
        }

        m_item = null;

        // Matches the initial value, so a reused icon starts like a fresh one.
        comparisonResult = ComparisonResultEnum.Same;
    }
}
