/*
 * Tests world types: team physics masks, the timed boost, the chat limiter, ASCII map parsing,
 * terrain sprite filing and livery lookups. The team test names the physics layers and initializes
 * StaticLayers before building units, then runs real 2D overlap queries so the masks alone decide
 * what a team's bullets can find. Each test builds its own objects, and the physics test destroys
 * its units and runs a frame at the end.
 */
using System;
using System.Collections.Generic;
using SteamTerrain;
using UnityEngine;
using VeldeNia.Common;
using Xunit;

// The world's own types: teams and their physics layers, the timed effects units
// lend each other, the chat rate limit, the ASCII map markers, the terrain tile sprites and the
// livery textures.
public class WorldTests
{
    [Fact]
    public void BulletsOfATeamFindTheirEnemiesOnlyInTheirOwnSimulationCopy()
    {
        // Unity keeps layers 0 to 7 for itself, so only the Layer values from 8 up are given their
        // enum names before the layers are initialized.
        foreach (Layer layer in Enum.GetValues(typeof(Layer)))
        {
            if ((int)layer >= 8) LayerMask.SetLayerName((int)layer, layer.ToString());
        }
        StaticLayers.InitLayers();

        // Four units one unit apart on the x axis, each on the layer its team uses in its bucket.
        var player = UnitOn(Team.playerTeam, EntityBucket.Server, 0f);
        var ai = UnitOn(Team.aiTeam, EntityBucket.Server, 1f);
        var green = UnitOn(Team.greenTeam, EntityBucket.Server, 2f);
        var aiOnClient = UnitOn(Team.aiTeam, EntityBucket.Client, 3f);

        var hits = new Collider2D[8];
        Func<Team, EntityBucket, List<GameObject>> hitBy = (team, bucket) =>
        {
            var found = new List<GameObject>();
            // The circle at x 1.5 with radius 10 covers all four units, so only the enemy mask for
            // the team and bucket decides what is found.
            int n = Physics2D.OverlapCircleNonAlloc(new Vector2(1.5f, 0f), 10f, hits, team.GetEnemiesPhysicsMask(bucket));
            for (int i = 0; i < n; i++) found.Add(hits[i].gameObject);
            return found;
        };
        // Player and green are allies, so each finds just the server AI; in the client bucket only
        // the client AI is found.
        Assert.Equal(new[] { ai }, hitBy(Team.playerTeam, EntityBucket.Server));
        Assert.Equal(new[] { ai }, hitBy(Team.greenTeam, EntityBucket.Server));
        Assert.Equal(new[] { aiOnClient }, hitBy(Team.playerTeam, EntityBucket.Client));
        // AI bullets find both the player and the green unit, never the AI copy on the client.
        var aiTargets = hitBy(Team.aiTeam, EntityBucket.Server);
        Assert.Equal(2, aiTargets.Count);
        Assert.Contains(player, aiTargets);
        Assert.Contains(green, aiTargets);

        Assert.True(Team.playerTeam.isAlly(Team.greenTeam) && Team.greenTeam.isAlly(Team.playerTeam));
        Assert.True(Team.aiTeam.isEnemy(Team.greenTeam) && !Team.aiTeam.isEnemy(Team.aiTeam));
        Assert.False(Team.playerTeam.isEnemy(null));
        // The index is what goes over the network.
        Assert.Same(Team.greenTeam, Team.fromIndex(Team.greenTeam.teamIndex));
        // No team has index 7.
        Assert.Null(Team.fromIndex(7));

        foreach (var go in new[] { player, ai, green, aiOnClient }) UnityEngine.Object.Destroy(go);
        FrameLoop.Frame();
    }

    /// <summary>
    /// Makes a unit with a 0.4 radius collider on the layer its team uses in that bucket, named
    /// after team and bucket so failures read clearly.
    /// </summary>
    static GameObject UnitOn(Team team, EntityBucket bucket, float x)
    {
        var go = new GameObject(team + " " + bucket);
        go.layer = team.GetPhysicsLayer(bucket);
        go.transform.position = new Vector3(x, 0f, 0f);
        go.AddComponent<CircleCollider2D>().radius = 0.4f;
        return go;
    }

    [Fact]
    public void ALentStrengthHoldsItsTimeThenFadesBackToNone()
    {
        // A new effect's strength is 1, the neutral value it fades back to.
        var boost = new TimedFadeEffect(TimedFadeEffect.DamageBoostDecay);
        Assert.Equal(1f, boost.Strength);

        boost.Set(1.5f, 2f);
        // 1.5 seconds into a 2-second hold, the strength is still the full 1.5.
        boost.Update(1.5f);
        Assert.Equal(1.5f, boost.Strength);
        // Half a second past the hold, half of the one-second fade is gone.
        boost.Update(1f);
        Assert.Equal(1.25f, boost.Strength, 3);
        // 3.5 seconds in, past the hold and the fade, the strength is back at 1.
        boost.Update(1f);
        Assert.Equal(1f, boost.Strength);

        // The latest call wins, a weaker one too; Reset ends it at once.
        boost.Set(2f, 5f);
        // The second call replaces the first even though 1.2 is weaker than 2.
        boost.Set(1.2f, 5f);
        Assert.Equal(1.2f, boost.Strength);
        boost.Reset();
        Assert.Equal(1f, boost.Strength);
    }

    [Fact]
    public void ChatPassesABurstThenTheRateAndNeverLimitsAnEmptyMessage()
    {
        // Three messages pass at once, the quick-chat one among them, and the fourth is refused.
        var limiter = new ChatRateLimiter(1f);
        Assert.False(limiter.IsRateLimited("hi", string.Empty));
        Assert.False(limiter.IsRateLimited(string.Empty, "qc_hello"));
        Assert.False(limiter.IsRateLimited("hi again", string.Empty));
        Assert.True(limiter.IsRateLimited("spam", string.Empty));
        // Both fields empty: not limited, even while the limit is in force.
        Assert.False(limiter.IsRateLimited(string.Empty, string.Empty));

        // Half a second restores nothing; after 1.1 seconds one more message passes and the one
        // after it is refused again.
        limiter.Update(0.5f);
        Assert.True(limiter.IsRateLimited("spam", string.Empty));
        limiter.Update(0.6f);
        Assert.False(limiter.IsRateLimited("later", string.Empty));
        Assert.True(limiter.IsRateLimited("too soon", string.Empty));
    }

    [Fact]
    public void MapMarkersPlaceTheMapButOnlyMappedCharactersSpawn()
    {
        var map = new ASCIIMap();
        var set = map.defaultTranslationConfig;
        set.characterMapping['x'] = new EntityRecipe { name = "x", prefabName = "char" };
        set.spawnListsByMapping['x'] = new[] { new EntityRecipe { name = "scout_drone" } };
        // Rows are read top to bottom but y counts from the bottom: in this three-row map the s in
        // the third text row is at (1, 0), the o in the middle row at (1, 1), and map[0, 2] is the
        // W at the top left.
        map.ParseString("WWW\nWox\nWs.\n");

        Assert.Equal(new Point(1, 1), map.FindFirst(MapAsset.OriginName));
        Assert.Equal(new Point(1, 0), map.FindFirst(MapAsset.StartName));
        // WorldLayout.PlaceMap turns these cells into walls.
        Assert.Equal("_wall_", map.map[0, 2].name);

        var spawned = new List<string>();
        // Only x has a spawn list, so there is one spawn, at its cell (2, 1) with the recipe
        // scout_drone; the s and o markers and the walls spawn nothing.
        map.SpawnMinions(1, (pt, name, recipe) => spawned.Add(name + "@" + pt.x + "," + pt.y + "=" + recipe.name));
        Assert.Equal(new[] { "x@2,1=scout_drone" }, spawned);
    }

    [Fact]
    public void TerrainTileSpritesAreFiledByTerrainShapeAndCliff()
    {
        var container = ScriptableObject.CreateInstance<SpriteAssetContainer>();
        // Names follow terrain_<terrain>_tile_<shape>, with an optional cliff part and a trailing
        // variant number.
        foreach (var name in new[] { "terrain_grass_tile_c", "terrain_grass_tile_c_1", "terrain_grass_tile_cliff_inside_tl_2", "terrain_road_tile_c" })
        {
            var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            container.Sprites.Add(sprite);
        }
        container.Init();

        var centers = container.GetSprites("grass", TileNeighborhoodEnum.Center, false);
        // Both centre tiles are filed together, the unnumbered one first; the trailing 1 becomes
        // the second one's variant.
        Assert.Equal(new[] { "terrain_grass_tile_c", "terrain_grass_tile_c_1" }, centers.ConvertAll(d => d.sprite.name));
        Assert.Equal(1, centers[1].variant);
        // cliff_inside_tl is filed as a top-left cliff tile with variant 2, so a non-cliff
        // top-left query finds nothing.
        var cliff = Assert.Single(container.GetSprites("grass", TileNeighborhoodEnum.TopLeft, true));
        Assert.True(cliff.isCliff);
        Assert.Equal(2, cliff.variant);
        Assert.Empty(container.GetSprites("grass", TileNeighborhoodEnum.TopLeft, false));
        Assert.Null(container.GetSprites("road", TileNeighborhoodEnum.Center, false));
    }

    [Fact]
    public void LiveriesFallBackToTheShipsBaseTextureThenToTheCatalogsFallback()
    {
        var catalog = ScriptableObject.CreateInstance<TextureCatalog>();
        catalog.Fallback = Named("fallback");
        catalog.Textures.Add(Named("biplane"));
        catalog.Textures.Add(Named("biplane.Crimson"));
        Func<string, string, TextureCatalog, string> livery = (ship, name, cat) =>
        {
            // A new cache for every lookup, keyed by ship, livery name and catalog, so no result
            // is reused between the calls below.
            var texture = new LiveryTextureCache(10).Get(Smooth.Algebraics.Tuple.Create(ship, name, cat));
            return texture == null ? null : texture.name;
        };

        // The livery crimson finds the texture named biplane.Crimson; an unknown or null livery
        // gives the ship's base texture, an unknown ship gives the catalog's fallback, and without
        // a catalog there is no texture.
        Assert.Equal("biplane.Crimson", livery("biplane", "crimson", catalog));
        Assert.Equal("biplane", livery("biplane", "gold", catalog));
        Assert.Equal("biplane", livery("biplane", null, catalog));
        Assert.Equal("fallback", livery("zeppelin", "crimson", catalog));
        Assert.Null(livery("biplane", "crimson", null));

        // The plane art's textures by name: the first of a name wins, an empty entry is skipped.
        var assets = ScriptableObject.CreateInstance<TextureAssetContainer>();
        assets.AllAssets.Add(new TextureAsset { name = "palette", textureAsset = Named("first") });
        assets.AllAssets.Add(new TextureAsset { name = "palette", textureAsset = Named("second") });
        assets.AllAssets.Add(new TextureAsset { name = "empty" });
        assets.Init();
        Assert.Equal("first", assets.ByName["palette"].textureAsset.name);
        Assert.False(assets.ByName.ContainsKey("empty"));
    }

    static Texture2D Named(string name)
    {
        var texture = new Texture2D(2, 2);
        texture.name = name;
        return texture;
    }
}
