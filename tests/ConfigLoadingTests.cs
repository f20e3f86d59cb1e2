/*
 * Runs the start's config loading end to end. LoadShippedConfig bakes the Configs folder into the
 * binary bundle, then drives a GameLoader through the DarkConfig and static config steps for ten
 * frames. The first test reads the loaded values back through SBConfig, and the second checks what
 * GameConfigMenu passes to onComplete when no options are given.
 */
using System.IO;
using System.Linq;
using Copper;
using UnityEngine;
using Xunit;

// The start's own loading steps over the shipped config, and the GameConfig of the configuration
// menu.
public class ConfigLoadingTests
{
    /// <summary>The shipped config, baked and loaded through the start's loader steps.</summary>
    internal static GameLoader LoadShippedConfig()
    {
        // Baking comes first because the config loader step reads the bundle written here.
        ConfigBake.Bake(Path.Combine(Application.dataPath, "Resources", "Configs"),
            Path.Combine(Application.streamingAssetsPath, "configBinary"));
        var loader = new GameObject("GameLoader").AddComponent<GameLoader>();
        loader.Add(new DarkConfigLoader(loader));
        loader.Add(new StaticConfigLoader(loader));
        loader.StartLoading();
        // Ten frames are enough for both steps to finish; callers expect Progress to be 1
        // afterwards.
        for (int i = 0; i < 10; i++)
            FrameLoop.Frame();
        return loader;
    }

    [Fact]
    public void ShippedConfigLoadsThroughTheLoaderStepsIntoSBConfig()
    {
        var loader = LoadShippedConfig();

        Assert.Equal(1f, loader.Progress);
        var sb = SBConfig.Instance;
        Assert.Equal("allera", sb.GetGlobalConfig().backend);
        Assert.Equal(30, sb.GetGlobalConfig().serverFPS);
        var biplane = sb.GetPlayerClassConfig("biplane");
        Assert.Equal("player_biplane", sb.FindUnitConfig(biplane).templateName);
        // Variants keep their order from the config, with default first.
        Assert.Equal(new[] { "default", "crimson" }, biplane.variants.Select(v => v.id));
        Assert.NotNull(biplane.GetDefaultVariant());
        Assert.NotNull(sb.GetPlayerClassConfig("fighter"));
        // gun_pea has exactly one gun mount among its bound actions, and the mount resolves its
        // gun through SBConfig.
        var mount = sb.GetItemConfig("gun_pea").boundActions.OfType<GunMountConfig>().Single();
        Assert.Equal(10f, mount.GetGunConfig(sb).damage);
        Assert.NotNull(sb.GetQuestConfig("drone_patrol"));
        Assert.NotNull(sb.GetQuestGiverConfig("harbor_master"));
        Assert.Equal(ServerRole.World, sb.getTerrainConfig("skyreach").role);
    }

    [Fact]
    public void GameConfigMenuWithoutFlagsHandsOnAClientOfTheProdConnection()
    {
        var menu = new GameObject("Config").AddComponent<GameConfigMenu>();
        GameConfig config = null;
        menu.onComplete += c => config = c;
        // One frame is enough for the menu to finish and raise onComplete.
        FrameLoop.Frame();

        Assert.Equal(PeerRole.RunningClient, config.peerRole.Value);
        Assert.Equal(GameConfig.PROD_CONFIG, config.ConnectionConfig);
        Assert.Null(config.ConnectToServer);
        Assert.False(config.ConnectToLocalServer);
    }
}
