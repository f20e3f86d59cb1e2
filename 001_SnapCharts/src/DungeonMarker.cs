/*
 * A dungeon location marker on the HitHuman layer, with its trigger radius taken from global
 * config. The dungeon type is its only ent option, written by GenerateEntOptions and read back by
 * ApplyEntOptions. It answers to the tag "marker" and to a lowercase tag built from the type, and
 * its title comes from that type.
 */
using UnityEngine;
using System;
using Copper;
using Lidgren.Network;
using VeldeNia;
using VeldeNia.Common;

public class DungeonMarker : Entity {
    string dungeonType;
    string markerTag;
    bool hasTriggered;

    public DungeonMarker() : base() {

    }

    protected override void Awake() {
        // The trigger radius is set from global config, so changing it on the prefab has no
        // effect.
        var col = GetComponent<CircleCollider2D>();
        col.radius = SBConfig.Instance.GetGlobalConfig().dungeonMarkerSpawnRadius;
        base.Awake();
    }

    protected override void OnSpawned() {
        base.OnSpawned();
        hasTriggered = false;
    }

    protected override void Init( EntityParams initParams ) {
        base.Init( initParams );

        gameObject.layer = StaticLayers.GetLayer(GameLayer.HitHuman, bucket);
        descriptor.minUpdateInterval = 1000.0f;
        currentVelocity = Vector2.zero;
    }

    public static NetBuffer GenerateEntOptions(string dungeonType) {
        // The buffer holds just the one string, matching the single ReadString in ApplyEntOptions.
        NetBuffer entOptions = NetBufferCopperSerializer.Pool.Get(dungeonType.Length);
        entOptions.Write(dungeonType);
        return entOptions;
    }

    public override void ApplyEntOptions() {
        if (_entOptions == null) {
            Jot.Error("Null entOptions in DungeonMarker");
            return;
        }

        _entOptions.Position = 0;
        dungeonType = _entOptions.ReadString();
        // A type of "Crypt" gives "marker_crypt"; HasTag compares exactly, so callers must use the
        // lowercase form.
        markerTag = ("marker_" + dungeonType).ToLower();
    }

    void OnTriggerEnter2D(Collider2D collider) {
        // hasTriggered is reset on every spawn, so a pooled marker starts untriggered each time.
        if (hasTriggered) {
            return;
        }

        if (!gameBase.IsServer) {
            return;
        }
    }
    void OnTriggerStay2D(Collider2D collider) {
        this.OnTriggerEnter2D(collider);
    }

    public string Title { get { return TextMachine.GetDungeonName(dungeonType); } }

    public override bool HasTag(string tag) {
        return base.HasTag(tag) || tag == "marker" || tag == markerTag;
    }

    public override void GetTags(System.Collections.Generic.List<string> tags) {
        base.GetTags(tags);
        tags.Add("marker");
        tags.Add(markerTag);
    }
}
