/*
 * Keeps a list of pending and live speech bubbles, each tied to an entity by a short id. AddBubble
 * and AddQuickChat queue records and use byId to end the previous bubble for the same id. Each
 * frame on a client, LateUpdate takes every record through three steps in turn: spawning a pooled
 * bubble once its entity can be found, despawning it on expiry or loss of the entity, and keeping
 * UI-layer bubbles over the entity's head. Prefab, text, portrait and follow behaviour are chosen
 * at spawn from team, building type, quick chat id and an optional config. GetRenderBounds is a
 * separate static helper that measures the drawn extent of a UI Text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PathologicalGames;
using VeldeNia.Common;

public class SpeechBubbleManager : MonoBehaviour 
{
    /// <summary>
    /// Per-bubble state. spawned tells whether bubbleTrf currently holds a live pooled instance,
    /// and createdAt with lifetime decides expiry.
    /// </summary>
    private class SpeechBubbleRecord 
    {
        public bool spawned = false;
        public int shortId;
        public Entity entity;
        public GameObject entObj;
        public string text;
        public Transform bubbleTrf;
        public SpeechBubbleIndex index;
        public float createdAt = 0f;
        public short quickChatId;
        public bool isInUILayer = true;
        public bool isBig;
        public float lifetime = 10f;
        public string contextualText;
        public Vector3 offset;
        public Transform portraitTransform;

        /// <summary>
        /// createdAt is stamped here rather than at spawn, so time spent waiting for the entity to
        /// appear still counts against lifetime.
        /// </summary>
        public SpeechBubbleRecord(int shortId, string text, short quickChatId, Vector3 offset, float lifetime = 10, 
                                  string contextualText = null, bool isBig = false) {
            this.shortId = shortId;
            this.text = text;
            this.lifetime = lifetime;
            this.quickChatId = quickChatId;
            this.contextualText = contextualText;
            this.isBig = isBig;
            this.offset = offset;
            this.createdAt = Time.time;
        }
    }

    public Transform enemyBubblePrefab;
    public Transform enemyBubbleBigPrefab;
    public Transform playerBubblePrefab;
    public Transform playerBuildingPrefab;
    public Transform playerQuickBubblePrefab;
    public Transform quickGreetPrefab;
    public Transform quickHealPrefab;
    public Transform quickRallyPrefab;
    public Transform quickCelebratePrefab;
    public RectTransform bubbleContainer;
    
    public static SpeechBubbleManager Instance;

    private SpawnPool pool;

    /// <summary>
    /// bubbles keeps every record in arrival order, superseded ones included; byId points only at
    /// the newest record per shortId.
    /// </summary>
    private List<SpeechBubbleRecord> bubbles = new List<SpeechBubbleRecord>();
    private Dictionary<int, SpeechBubbleRecord> byId = new Dictionary<int, SpeechBubbleRecord>();

    /// <summary>
    /// The text is trimmed first. An older record for the same id gets lifetime 0 and loses its
    /// entity references, so the next LateUpdate despawns it and removes it once any time has
    /// passed since it was created.
    /// </summary>
    public void AddBubble(int shortId, string text, float lifetime, bool isBig) {
        text = text.Trim();
        SpeechBubbleRecord bubble = new SpeechBubbleRecord(shortId, text, 0, Vector3.zero, lifetime, null, isBig);
        bubbles.Add(bubble);
        if (byId.ContainsKey(shortId)) {
            SpeechBubbleRecord other = byId[shortId];
            other.lifetime = 0f;
            other.entObj = null;
            other.entity = null;
        }
        byId[shortId] = bubble;
    }

    /// <summary>
    /// Works like AddBubble but leaves the text untrimmed, and a previous record with quickChatId 4
    /// is not cut short, so it keeps running next to the new one.
    /// </summary>
    public void AddQuickChat(int shortId, string text, short quickChatId, float lifetime, string contextualText, Vector3 offset) {
        SpeechBubbleRecord bubble = new SpeechBubbleRecord(shortId, text, quickChatId, offset, lifetime, contextualText);
        bubbles.Add(bubble);
        if (byId.ContainsKey(shortId)) {
            SpeechBubbleRecord other = byId[shortId];
            if (other.quickChatId != 4) {
                other.lifetime = 0f;
                other.entObj = null;
                other.entity = null;
            }
        }
        byId[shortId] = bubble;
    }

    void Awake() {
        Instance = this;
    }

    /// <summary>
    /// Runs after the frame's Update calls, so bubble positions follow entities that have already
    /// moved this frame.
    /// </summary>
    void LateUpdate() {
        if (!GameClient.Instance.IsClient) {
            return;
        }

        // The "UI" pool is fetched lazily on the first client frame and then cached.
        if (pool == null) {
            pool = PoolManager.Pools["UI"];
        }

        RectTransform uiRoot = bubbleContainer.GetRootCanvas().transform as RectTransform;
        Camera mainCam = Camera.main;
        // The UI camera is taken from the parent of the root canvas; it maps viewport points back
        // into UI space below.
        Camera uiCamera = uiRoot.parent.GetComponent<Camera>();

        float now = Time.time;
        // An index loop is used because expired records are removed in place; the i-- after
        // RemoveAt keeps the shifted element from being skipped.
        for (int i = 0; i < bubbles.Count; i++) {
            SpeechBubbleRecord bubble = bubbles[i];

            // we kind of don't care about whether it's about to expire, if it hasn't been spawned let's spawn it.
            if (!bubble.spawned) {

                // find the entity so we can look it up
                Entity ent = GameClient.Instance.EntHand._lookupUnitNoRequest(bubble.shortId);

                // The entity is not known yet, so the record waits and is retried next frame while
                // its lifetime keeps running.
                if (ent == null) {
                    continue;
                }

                bubble.entity = ent;
                bubble.entObj = ent.gameObject;

                bool isFriendly = bubble.entity.team == Team.playerTeam;
                bool isBuilding = ent is Building;
                bubble.isInUILayer = true;

                // config may be null; plain bubbles carry quickChatId 0.
                QuickChatConfig config = SBConfig.Instance.QuickChatConfigs.Get(bubble.quickChatId);
                Transform prefab;
                // Enemy bubbles pick the big or normal prefab. A config can then swap in a pool
                // prefab by name and set the layer.
                if (!isFriendly) {
                    prefab = bubble.isBig ? enemyBubbleBigPrefab : enemyBubblePrefab;
                    if (config != null) {
                        if (!string.IsNullOrEmpty(config.prefabName)) {
                            prefab = pool.prefabs[config.prefabName];
                        }
                        bubble.isInUILayer = config.isInUILayer;
                    }
                }
                else {
                    // isFriendly is always true in this branch, so the check reduces to
                    // isBuilding; building bubbles ignore quickChatId and config.
                    if (isFriendly && isBuilding) {
                        prefab = playerBuildingPrefab;
                    }
                    else {
                        // Example: id 3 with contextual text uses the generic player quick bubble,
                        // and without it the rally prefab. Id 4 is shown in world space. A config
                        // applied afterwards can override both the prefab and the layer.
                        switch (bubble.quickChatId) {
                            case 1:
                                prefab = quickHealPrefab;
                                break;
                            case 2:
                                prefab = quickGreetPrefab;
                                break;
                            case 3:
                                prefab = string.IsNullOrEmpty(bubble.contextualText) ? quickRallyPrefab : playerQuickBubblePrefab;
                                break;
                            case 4:
                                prefab = quickCelebratePrefab;
                                bubble.isInUILayer = false;
                                break;
                            case 0:
                            default:
                                prefab = playerBubblePrefab;
                                break;
                        }

                        if (config != null) {
                            if (!string.IsNullOrEmpty(config.prefabName)) {
                                prefab = pool.prefabs[config.prefabName];
                            }
                            bubble.isInUILayer = config.isInUILayer;
                        }
                    }
                }

                // UI-layer bubbles go under the container without keeping their world position;
                // the others are detached to the scene root.
                Transform bubbleTrf = pool.Spawn(prefab);
                if (bubble.isInUILayer) {
                    bubbleTrf.SetParent(bubbleContainer, false);
                }
                else {
                    bubbleTrf.SetParent(null, false);
                }

                bubble.bubbleTrf = bubbleTrf;
                bubble.index = bubbleTrf.GetComponentInChildren<SpeechBubbleIndex>();

                // Friendly text is capped at 64 characters plus "...", so 70 characters become 67.
                // The stored text changes too, and a respawn leaves it the same.
                if (isFriendly && bubble.text.Length > 64) {
                    bubble.text = bubble.text.Substring(0, 64) + "...";
                }
                // The Text component is used when present, otherwise the tmp field.
                if (bubble.index.text != null) {
                    bubble.index.text.text = bubble.text;
                }
                else if (bubble.index.tmp != null) {
                    bubble.index.tmp.text = bubble.text;
                }

                // A portrait is added only when the bubble has a holder and the entity's player
                // data is found. It is scaled by 14 and moved to the tk2dUI layer.
                if (isFriendly && bubble.index.PortraitHolder != null && bubble.portraitTransform == null) {
                    RemotePlayerData data = GameClient.Instance.GetPlayerData(bubble.entity);
                    if (data != null) {
                        Portrait portrait = data.pilot.portrait;
                        bubble.portraitTransform = portrait.GetPortraitTransform(PlayerHud.Instance.portraitDatabase);
                        bubble.portraitTransform.SetParent(bubble.index.PortraitHolder, false);
                        bubble.portraitTransform.localPosition = Vector3.zero;
                        bubble.portraitTransform.localRotation = Quaternion.identity;
                        bubble.portraitTransform.localScale = Vector3.one * 14;
                        bubble.portraitTransform.gameObject.SetLayerOnChildren(StaticLayers.tk2dUI);
                    }
                }

                // World-space bubbles are skipped by the per-frame positioning below, so here they
                // either get a FollowScript tracking the entity at the offset or a one-time
                // translate by the offset.
                if (!bubble.isInUILayer) {
                    FollowScript follow = bubble.index.GetComponent<FollowScript>();
                    if (follow != null) {
                        follow.SetOffsetVector(bubble.offset);
                        follow.SetFollow(bubble.entity);
                        follow.SetOffsetRotation(Quaternion.identity, true);
                    }
                    else {
                        bubble.bubbleTrf.Translate(bubble.offset);
                    }
                }

                Audio.PlaySoundAndForget("Chat Speech Bubble");
                bubble.spawned = true;
            }

            if (!bubble.spawned) {
                continue;
            }

            // Example: lifetime 10 and created at 5 gives expiry once now passes 15.
            bool isExpired = bubble.lifetime < now - bubble.createdAt;
            // Despawn also happens when the entity is gone or inactive. Unless the record has
            // expired it stays listed and can be spawned again on a later frame.
            if (isExpired || bubble.entity == null || !bubble.entObj.activeSelf) {
                pool.Despawn(bubble.bubbleTrf);
                if (bubble.portraitTransform != null) {
                    Destroy(bubble.portraitTransform.gameObject);
                    bubble.portraitTransform = null;
                }
                bubble.spawned = false;
            }

            if (isExpired) {
                bubbles.RemoveAt(i);
                // The byId entry is removed only if it still points at this record, so a newer
                // bubble for the same id keeps its entry.
                if (byId.GetDefault(bubble.shortId) == bubble) {
                    byId.Remove(bubble.shortId);
                }

                i--;
                continue;
            }

            if (!bubble.spawned) {
                continue;
            }

            if (bubble.isInUILayer) {
                // A point 1.7 units above the entity is projected through the main camera into the
                // viewport, then into UI camera space with Z flattened to 0.
                Vector3 viewPoint = mainCam.WorldToViewportPoint(bubble.entObj.transform.position + new Vector3(0, 1.7f, 0));
                Vector3 worldPoint = uiCamera.ViewportToWorldPoint(viewPoint);
                bubble.bubbleTrf.position = worldPoint.SetZ(0f);
            }
        }
    }

    /// <summary>
    /// Regenerates the text's vertices and scans them four at a time as one quad per glyph. It
    /// joins the quad bounds, draws a debug rectangle and divides by the canvas scale factor. With
    /// no visible quads the bounds stay infinite.
    /// </summary>
    public static Rect GetRenderBounds(UnityEngine.UI.Text text) {
        Canvas theCanvas = text.GetComponentInParent<Canvas>();
        float scale = theCanvas.scaleFactor;

        var txtGen = text.cachedTextGenerator;
        var settings = text.GetGenerationSettings(text.rectTransform.rect.size);
        txtGen.Invalidate();    // make it dirty so it will be generated
        txtGen.Populate(text.text, settings);

        var minx = float.PositiveInfinity;
        var maxx = float.NegativeInfinity;
        var miny = float.PositiveInfinity;
        var maxy = float.NegativeInfinity;
        var verts = txtGen.verts;
        for (int i = 0; i < verts.Count; i += 4) {
            var first = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            var second = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int j = 0; j < 4; ++j) {
                var vert = verts[i+j];
                var pos = vert.position;
                first.x = Math.Min(first.x, pos.x);
                first.y = Math.Min(first.y, pos.y);
                second.x = Math.Max(second.x, pos.x);
                second.y = Math.Max(second.y, pos.y);
            }

            // Quads whose squared diagonal is under 0.01 are treated as empty and left out of the
            // bounds.
            if ((second - first).sqrMagnitude < 0.01f) {
                continue;
            }

            minx = Math.Min(minx, first.x);
            miny = Math.Min(miny, first.y);
            maxx = Math.Max(maxx, second.x);
            maxy = Math.Max(maxy, second.y);
        }
        float dx = maxx - minx;
        float dy = maxy - miny;

        DebugPlus.DrawRect(new Rect(minx + 1f, miny + 1f, dx, dy), color:Color.magenta);
        float sx = dx / scale;
        float sy = dy / scale;
        float x = minx / scale;
        // y is the top edge (maxy), not the bottom, so the returned rect is anchored at its
        // top-left corner.
        float y = maxy / scale;
        return new Rect(x, y, sx, sy);
    }
}
