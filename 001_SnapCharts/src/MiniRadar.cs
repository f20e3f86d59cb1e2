/*
 * Draws a minimap in two layers: territory tiles painted into a 1024×1024 pixel buffer, and pooled
 * pip objects that mark units. Each grid cell takes four pixels per side, and walls are drawn grey
 * on dungeon and tutorial servers. Update drives the whole view each frame: it adopts the client's
 * territory grid once one exists, uploads the buffer when it is marked dirty, and resizes the
 * terrain image. It then syncs spawnedUnits with the current unit list and places each pip at its
 * world position times a display scale, shifting the container so the local player stays centred.
 * A "welcome" message clears the grid, the texture and all pips.
 */
using System;
using System.Collections.Generic;
using PathologicalGames;
using SpriteExtensions;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;
using TDYR;

public class MiniRadar : MonoBehaviour
{
    // This unit must be on the 'gui' layer.
    public RectTransform displayArea;
    public RectTransform containerRect;
    public Transform enemyPrefab;
    public Transform selfPrefab;
    public Transform playerPrefab;
    public Transform questCirclePrefab;
    public Transform targetPlayerPrefab;
    public Transform portalPrefab;
    public float scale = 8;
    public float visibleArea = 1300;
    public bool showEnemies = false;
    public bool showRotation = true;
    /// <summary>
    /// Set each Update to 0.3 on dungeon, tutorial and fort servers and to 1.0 elsewhere; it
    /// divides visibleArea, so 0.3 zooms in.
    /// </summary>
    private float visibleAreaMultiplier = 1.0f;
    public RectTransform terrainRect;
    public RawImage terrainImage;
    public GameObject staticNoise;

    [HideInInspector]
    public Texture2D terrainTex;

    /// <summary>
    /// CPU copy of the terrain texture, created in Setup; grid writes land here and reach the
    /// texture only through the dirty-flag upload in Update.
    /// </summary>
    Color32[] pixels = null;

    int textureSize = 1024;

    /// <summary>
    /// Pixels per cell side; with textureSize 1024 the texture holds 256 cells per axis.
    /// </summary>
    private int numWallsPerTile;
    private List<Entity> tempRawEntities = new List<Entity>();
    private List<Entity> tempUnits = new List<Entity>();
    private HashSet<Entity> tempEntitySet = new HashSet<Entity>();
    /// <summary>
    /// Filled before any removal, because spawnedUnits cannot change while it is being enumerated.
    /// </summary>
    private List<KeyValuePair<Entity, MiniRadarUnit>> tempRemoveUnits = new List<KeyValuePair<Entity, MiniRadarUnit>>();
    private TerritoryTileConfigContainer territoryConfigs;
    SpatialGrid<TerritoryTile> territoryGrid;
    bool isTextureDirty = false;

    /// <summary>
    /// An entity gets at most one pip, since AddUnitToRadar runs only when the key is missing.
    /// </summary>
    private Dictionary<Entity, MiniRadarUnit> spawnedUnits = new Dictionary<Entity, MiniRadarUnit>();
    private SpawnPool pool;

    private Transform questIndicator;
    private Transform targetedPlayerIndicator;

    private MiniRadarUnit localPlayerPip;

    void Awake()
    {
        this.numWallsPerTile = 4;
        // A "welcome" message triggers Clear, and "update_buffs" re-evaluates the noise overlay.
        Messenger.AddListener("welcome", this.gameObject, Clear);
        Messenger.AddListener("update_buffs", this.gameObject, UpdateStaticNoise);
    }

    void Start()
    {
        if (!GlobalConfig.doesRender)
        {
            return;
        }
        Setup();
    }

    public void Setup()
    {
        // No mip chain; together with point filtering below, each cell's 4×4 block stays
        // hard-edged and is not blended with its neighbours.
        terrainTex = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false, false);
        terrainTex.filterMode = FilterMode.Point;
        pixels = terrainTex.GetPixels32();

        // Starts fully transparent, so cells without a territory show nothing.
        for (int i = 0; i < pixels.Length; ++i)
        {
            pixels[i] = new Color32(0, 0, 0, 0);
        }

        territoryConfigs = SBConfig.Instance.GetTerritoryConfigs();
        terrainImage.texture = terrainTex;

        // Update uploads only once a territory grid is set, so this waits until then.
        isTextureDirty = true;

        UpdateStaticNoise();
    }

    Color32 GetColorForTerritory(string territoryName)
    {
        // Null or empty names give transparent, the same colour used for null tiles.
        if (string.IsNullOrEmpty(territoryName))
        {
            return new Color32(0, 0, 0, 0);
        }
        var territoryConfig = territoryConfigs.Get(territoryName);
        return territoryConfig.miniRadarColor.Value;
    }

    void WriteGridSquareToPixels(Point gridCell, TerritoryTile contents, bool doWriteWalls)
    {
        Color32 squareColor;
        if (contents != null && !string.IsNullOrEmpty(contents.territoryName))
        {
            squareColor = GetColorForTerritory(contents.territoryName);
        }
        else
        {
            squareColor = GetColorForTerritory(null);
        }

        for (int x = 0; x < numWallsPerTile; x++)
        {
            for (int y = 0; y < numWallsPerTile; y++)
            {
                Color32 wallColor = squareColor;

                // A pixel turns opaque grey only when walls are requested and the tile's wall
                // array marks that sub-pixel.
                if (doWriteWalls && contents != null && contents.walls != null && contents.walls[x, y])
                {
                    wallColor = new Color32(160, 160, 160, 255);
                }

                // Row-major, textureSize pixels per row: cell (2, 3) and sub-pixel (1, 0) give 2×4
                // + 1 + (3×4 + 0)×1024 = 12297.
                int index = gridCell.x * numWallsPerTile + x + (gridCell.y * numWallsPerTile + y) * textureSize;
                if (index > pixels.Length)
                {
                    continue;
                }
                pixels[index] = wallColor;
            }
        }
    }

    void WriteEntirePixels(SpatialGrid<TerritoryTile> grid)
    {
        bool doShowWalls = GameClient.Instance.ConnectedServerRole == ServerRole.Dungeon ||
                           GameClient.Instance.ConnectedServerRole == ServerRole.Tutorial;
        // Covers a square grid with GetCellCount() cells per side.
        for (int x = 0; x < grid.GetCellCount(); x++)
        {
            for (int y = 0; y < grid.GetCellCount(); y++)
            {
                Point cell = new Point(x, y);
                TerritoryTile contents = grid.GetContents(cell);
                WriteGridSquareToPixels(cell, contents, doShowWalls);
            }
        }
    }

    void SetupGrid(SpatialGrid<TerritoryTile> grid)
    {
        territoryGrid = grid;
        // After this full repaint, single-cell changes arrive through OnCellSet and repaint only
        // that cell; Clear removes the handler.
        territoryGrid.OnCellSet += OnCellSet;

        // Write squares for default SpatialGrid pattern
        this.WriteEntirePixels(this.territoryGrid);
        this.isTextureDirty = true;
    }

    void OnCellSet(Point pt, TerritoryTile contents)
    {
        bool doShowWalls = GameClient.Instance.ConnectedServerRole == ServerRole.Dungeon ||
                           GameClient.Instance.ConnectedServerRole == ServerRole.Tutorial;
        this.WriteGridSquareToPixels(pt, contents, doShowWalls);
        // The texture upload happens later in Update, at most once per frame however many cells
        // changed.
        isTextureDirty = true;
    }

    float GetDisplayScale()
    {
        Rect rect = displayArea.rect;
        // Uses the shorter side so the map fits: a 300×200 rect gives 200.
        return (rect.width > rect.height) ? rect.height : rect.width;
    }

    void ScaleTexture()
    {
        if (territoryGrid == null)
        {
            return;
        }

        float minimapSize = this.territoryGrid.GetCellCount() - 1; // distance between centers of territories in minimap
        float normalMinimapSize = this.textureSize / this.numWallsPerTile;
        // With 129 cells per side, minimapSize is 128 against a normal size of 256, so the pivot
        // sits at (0.25, 0.25).
        float pivotFix = (minimapSize / normalMinimapSize) / 2;
        this.terrainRect.pivot = new Vector2(pivotFix, pivotFix);

        float displayScale = GetDisplayScale();
        // Display units spanned by the grid's world size; the correction below multiplies this by
        // 256 / cellCount, which is 1 for 256 cells and 4 for 64.
        float terrainScale =
            (displayScale * territoryGrid.WorldSize) / (visibleArea * visibleAreaMultiplier);

        // In the forts, we define fewer territories to cover the same world-size area,
        // so we need to zoom in proportionally to compensate.
        terrainScale *= (float)(this.textureSize / this.numWallsPerTile) / (float)territoryGrid.GetCellCount();

        terrainRect.sizeDelta = Vector3.one * terrainScale;
        terrainRect.rotation = Quaternion.Euler(0, 0, 45);
    }

    public void Clear()
    {
        // Unhooks from the old grid so its later changes no longer paint this buffer.
        if (territoryGrid != null)
        {
            territoryGrid.OnCellSet -= OnCellSet;
        }

        territoryGrid = null;
        isTextureDirty = true;

        // Update uploads only while terrainTex is non-null, so nothing is uploaded again until
        // Setup runs.
        Destroy(terrainTex);
        terrainTex = null;

        tempRemoveUnits.Clear();
        // Copied first because RemoveUnitFromRadar removes from spawnedUnits, which cannot change
        // during the foreach.
        foreach (var pair in this.spawnedUnits)
        {
            tempRemoveUnits.Add(pair);
        }

        for (int i = 0; i < this.tempRemoveUnits.Count; i++)
        {
            RemoveUnitFromRadar(this.tempRemoveUnits[i].Key);
        }

        UpdateStaticNoise();
    }

    void UpdateStaticNoise()
    {
        // A missing client, player record or buff list leaves the overlay as it is.
        if (GameClient.Instance == null)
            return;

        PlayerRecord pr = GameClient.Instance.GetLocalPlayerRecord();
        if (pr == null)
            return;

        BuffList buffs = pr.buffs;
        if (buffs == null)
            return;

        staticNoise.SetActive(buffs.IsMiniRadarStaticNoise());
    }

    void Update()
    {
        if (!GlobalConfig.doesRender)
        {
            return;
        }

        if (UnitScript.localPlayerUnit == null)
        {
            return;
        }

        if (GameClient.Instance.ConnectedServerRole == ServerRole.Dungeon || GameClient.Instance.ConnectedServerRole == ServerRole.Tutorial || GameClient.Instance.ConnectedServerRole == ServerRole.Fort)
        {
            this.visibleAreaMultiplier = 0.3f;
        }
        else
        {
            this.visibleAreaMultiplier = 1.0f;
        }
        

        // Setup and upload never happen in the same frame, so the first full repaint reaches the
        // texture one frame later.
        if (territoryGrid == null && GameClient.Instance.GetTerritoryTiles() != null)
        {
            this.SetupGrid(GameClient.Instance.GetTerritoryTiles());
        }
        else if (this.territoryGrid != null && isTextureDirty && terrainTex != null)
        {
            terrainTex.SetPixels32(pixels);
            terrainTex.Apply();
            isTextureDirty = false;
        }

        ScaleTexture();

        Entity questableUnit = null;
        // Resolved once per frame so the filter below can keep the quest target visible even when
        // enemies are hidden.
        int? questableId = GameClient.Instance.localPlayerGuidanceTargetId;
        if (questableId.HasValue)
        {
            questableUnit = GameClient.Instance.EntHand._lookupUnitNoRequest(questableId.Value);
        }

        if (this.pool == null)
        {
            // Fetched on the first rendered frame; both indicators below spawn from this same
            // pool.
            this.pool = PoolManager.Pools["PFX"];
        }

        if (this.questIndicator == null)
        {
            // Spawned once and kept hidden; each frame it is shown again only if its target pip is
            // found.
            this.questIndicator = this.pool.Spawn(this.questCirclePrefab, Vector3.zero, Quaternion.identity, this.containerRect);
            this.questIndicator.localPosition = Vector3.zero;
            this.questIndicator.localScale = Vector3.one * this.scale;
            this.questIndicator.gameObject.SetActive(false);
        }

        if (this.targetedPlayerIndicator == null)
        {
            this.targetedPlayerIndicator = this.pool.Spawn(this.targetPlayerPrefab, Vector3.zero, Quaternion.identity, this.containerRect);
            this.targetedPlayerIndicator.localPosition = Vector3.zero;
            this.targetedPlayerIndicator.localScale = Vector3.one * this.scale;
            this.targetedPlayerIndicator.gameObject.SetActive(false);
        }

        List<Entity> units = GetUnits();
        this.tempEntitySet.Clear();

        // Spawn (or respawn) units that actually exist
        for (int i = 0; i < units.Count; i++)
        {
            Entity unit = units[i];
            // AI units are skipped unless showEnemies is on, except for the quest target, which is
            // always kept.
            if (unit.team == Team.aiTeam && !showEnemies && unit != questableUnit)
            {
                continue;
            }

            // Already spawned units are added too, so the removal pass knows which ones are still
            // present.
            this.tempEntitySet.Add(unit);

            if (!this.spawnedUnits.ContainsKey(unit))
            {
                AddUnitToRadar(unit);
            }
        }

        // Remove units that don't exist anymore (includes original units that dissapeared)
        this.tempRemoveUnits.Clear();
        foreach (var pair in this.spawnedUnits)
        {
            var key = pair.Key; // HACK for unity c#5 bug where Entity is checked for null
            if (!this.tempEntitySet.Contains(key))
            {
                this.tempRemoveUnits.Add(pair);
                continue;
            }

            // Unity's overloaded == treats destroyed objects as null, so a pip destroyed elsewhere
            // is dropped and respawned on a later frame if its unit is still listed.
            if (pair.Value.transform == null)
            {
                this.tempRemoveUnits.Add(pair);
                continue;
            }
        }

        for (int i = 0; i < this.tempRemoveUnits.Count; i++)
        {
            KeyValuePair<Entity, MiniRadarUnit> pair = this.tempRemoveUnits[i];
            RemoveUnitFromRadar(pair.Key);
        }

        {
            float displayScale = GetDisplayScale();
            // Like the terrain scale but without the grid correction: a display of 200,
            // visibleArea 1300 and multiplier 0.3 map one world unit to 200 / 390 ≈ 0.51.
            float terrainScale = displayScale / (visibleArea * visibleAreaMultiplier);
            {
                GameObject localPlayerGameObject = UnitScript.localPlayerUnit;
                // Reset every frame and set only when the local player's pip is found, otherwise
                // PositionContainer falls back to the origin.
                this.localPlayerPip = null;

                this.questIndicator.gameObject.SetActive(false);
                this.targetedPlayerIndicator.gameObject.SetActive(false);

                // Update/create direction indicators for all existing units
                foreach (var pair in this.spawnedUnits)
                {
                    Entity unit = pair.Key;
                    MiniRadarUnit runit = pair.Value;
                    Transform unitTransform = unit.transform;
                    GameObject unitGameObject = unit.gameObject;
                    Vector3 realPosition = (Vector3)unitTransform.position;
                    Vector3 minimapPosition = realPosition * terrainScale;

                    if (!runit.gameObject.activeSelf)
                    {
                        runit.gameObject.SetActive(true);
                    }

                    runit.transform.localPosition = minimapPosition;

                    if (showRotation)
                    {
                        runit.transform.localRotation = unitTransform.rotation;
                    }

                    runit.transform.localScale = Vector3.one * runit.scale;

                    if (unitGameObject == localPlayerGameObject)
                    {
                        // The local player's pip always follows its rotation, even with
                        // showRotation off.
                        runit.transform.localRotation = unitTransform.rotation;
                        this.localPlayerPip = runit;
                    }

                    // Copies the pip's rotation, position and scale so the ring sits exactly over
                    // it; it never marks the local player.
                    if (unit == questableUnit && unitGameObject != localPlayerGameObject && runit.gameObject.activeSelf)
                    {
                        this.questIndicator.gameObject.SetActive(true);
                        this.questIndicator.localRotation = runit.transform.localRotation;
                        this.questIndicator.localPosition = runit.transform.localPosition;
                        this.questIndicator.localScale = runit.transform.localScale;
                    }

                    // Marks another player's pip when that player is the HUD's teleport target.
                    if (unit.team == Team.playerTeam && unitGameObject != localPlayerGameObject && PlayerHud.Instance.teleportTarget == unitGameObject)
                    {
                        this.targetedPlayerIndicator.gameObject.SetActive(true);
                        this.targetedPlayerIndicator.localRotation = runit.transform.localRotation;
                        this.targetedPlayerIndicator.localPosition = runit.transform.localPosition;
                        this.targetedPlayerIndicator.localScale = runit.transform.localScale;
                    }
                }

                PositionContainer();

                PutPlayerOnTop();
            }
        }
    }

    void PositionContainer()
    {
        if (localPlayerPip == null)
        {
            this.containerRect.transform.localPosition = Vector3.zero;
        }
        else
        {
            // Moving the container opposite to the player's pip puts the player at the parent's
            // origin.
            this.containerRect.transform.localPosition = -localPlayerPip.transform.localPosition;
        }
    }

    void PutPlayerOnTop()
    {
        if (localPlayerPip == null || localPlayerPip.transform == null)
        {
            return;
        }

        // Later siblings draw over earlier ones in Unity UI, so moving the pip last keeps the
        // player on top; the check skips reordering when it already is.
        if (localPlayerPip.transform.parent.GetChild(localPlayerPip.transform.parent.childCount - 1) != localPlayerPip.transform)
        {
            localPlayerPip.transform.SetAsLastSibling();
        }
    }

    private Bounds GetBoundsFromArt(Transform artSpawn)
    {
        Bounds bounds;
        ArtInfo artInfo = artSpawn.GetComponent<ArtInfo>();

        if (artInfo == null)
        {
            bounds = artSpawn.GetFullRenderedBounds();
            bounds.center = bounds.center - artSpawn.position;
        }
        else
        {
            bounds = artInfo.bounds;
        }
        return bounds;
    }

    void AddUnitToRadar(Entity unit)
    {
        // Everything off the player team, including an AI quest target, gets the enemy pip.
        Transform prefab = enemyPrefab;
        if (unit.team == Team.playerTeam)
        {
            // find out if I am self or other player.
            if (unit == UnitScript.localPlayerUnitScript)
            {
                prefab = selfPrefab;
            }
            else if (unit is Portal)
            {
                prefab = portalPrefab;
            }
            else
            {
                prefab = playerPrefab;
            }
        }

        Transform pipInstance = this.pool.Spawn(prefab, Vector3.zero, Quaternion.identity, this.containerRect);
        pipInstance.localPosition = Vector3.zero;

        MiniRadarUnit runit = MiniRadarUnit.Get();
        runit.transform = pipInstance;
        runit.gameObject = pipInstance.gameObject;

        float minScale = 1;
        pipInstance.localScale = Vector3.one * scale * minScale;
        // Stored so Update can reapply the scale every frame; with scale 8 and minScale 1 both
        // values are 8.
        runit.scale = scale * minScale;

        this.spawnedUnits.Add(unit, runit);
    }

    void RemoveUnitFromRadar(Entity unit)
    {
        // Unknown entities are ignored, so removing twice does nothing.
        if (spawnedUnits.ContainsKey(unit))
        {
            MiniRadarUnit runit = spawnedUnits[unit];
            this.pool.Despawn(runit.transform);
            MiniRadarUnit.Put(runit);
            spawnedUnits.Remove(unit);
        }
    }

    /// <summary>
    /// Returns the shared tempUnits list, refilled on every call, so callers must not hold it
    /// across calls; it is empty when there is no local player.
    /// </summary>
    public List<Entity> GetUnits()
    {
        tempUnits.Clear();
        if (UnitScript.localPlayerUnit == null)
        {
            return tempUnits;
        }

        if (!GameClient.Instance.IsServer)
        {
            // Clients keep only non-null units and portals from the known active entities.
            this.tempRawEntities.Clear();
            GameClient.Instance.EntHand.GetKnownActiveEntities(this.tempRawEntities);
            for (int i=0; i<this.tempRawEntities.Count; i++)
            {
                Entity entity = this.tempRawEntities[i];
                if (entity == null)
                {
                    continue;
                }

                if (entity is UnitScript ||
                    entity is Portal)
                {
                    tempUnits.Add(entity);
                }
            }
        }
        else
        {
            // On a server the list is built from the active AI units, the quest-guidance target
            // when enabled, and the local player; any overlap is harmless because Update dedupes
            // through tempEntitySet.
            GameServer server = GameServer.Instance;
            for (int i=0; i<server.ActiveAIUnitCount; i++)
            {
                UnitScript u = server.GetActiveAIUnitAtIndex(i);
                if (u == null)
                {
                    continue;
                }
                tempUnits.Add(u);
            }

            if (SBConfig.Instance.GetGlobalConfig().questGuidanceEnabled)
            {
                Entity targetedEntity = GameServer.Instance.GetQuestGuidanceTarget(GameClient.Instance.LocalPeer.Id);
                if (targetedEntity != null)
                {
                    tempUnits.Add(targetedEntity);
                }
            }

            // Special case to transform a server-only build back into actual client mode
            if( UnitScript.localPlayerUnitScript != null)
            {
                tempUnits.Add( UnitScript.localPlayerUnitScript);
            }
        }
        return tempUnits;
    }

    public class MiniRadarUnit
    {
        public enum DisplayTypeEnum
        {
            Enemy,
            Quest,
            Player,
            Portal,
        }

        public DisplayTypeEnum displayType;
        public Transform transform;
        public GameObject gameObject;
        public float scale;
        public bool shown;
        public static MiniRadarUnit Get()
        {
            // Takes the last entry so removal from the shared static list stays cheap; when it is
            // empty a new instance is created.
            int c = pool.Count;
            if (c > 0)
            {
                MiniRadarUnit ret = pool[c - 1];
                pool.RemoveAt(c - 1);
                return ret;
            }
            else
            {
                return new MiniRadarUnit();
            }
        }
        public static void Put(MiniRadarUnit runit)
        {
            // Drops the pip references and restores the default scale and type.
            runit.gameObject = null;
            runit.transform = null;
            runit.scale = 1.0f;
            runit.displayType = DisplayTypeEnum.Enemy;
        }
        static List<MiniRadarUnit> pool = new List<MiniRadarUnit>();
    }
}
