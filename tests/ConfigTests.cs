/*
 * Checks the shipped configs after baking them into the binary bundle and loading them through
 * DarkConfig, including that names used in one file exist in another. It also covers how the
 * reifier treats readonly and mandatory fields. A Step double, whose task the test completes by
 * hand, fixes the order in which GameLoader runs its steps. ConfigReifier.DefaultOptions is
 * static, so each test sets it before reifying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DarkConfig;
using UnityEngine;
using Xunit;

public class ConfigTests
{
    /// <summary>
    /// Folder of the text configs; BundlePath is where ConfigBake writes the binary bundle they are
    /// baked into.
    /// </summary>
    static string ConfigsFolder { get { return Path.Combine(Application.dataPath, "Resources", "Configs"); } }

    static string BundlePath { get { return Path.Combine(Application.streamingAssetsPath, "configBinary"); } }

    [Fact]
    public void ShippedConfigBakesIntoTheBundleAndLoadsIntoItsClasses()
    {
        ConfigBake.Bake(ConfigsFolder, BundlePath);
        // As DarkConfigLoader.SetupDarkConfig and Start do.
        UnityPlatform.Setup();
        // These options let a file leave fields out or carry extra ones without a parse error,
        // except in classes marked mandatory.
        ConfigReifier.DefaultOptions = ConfigOptions.AllowMissingFields | ConfigOptions.AllowSuperfluousFields;
        Config.FileManager.AddSource(new BinarySource(BundlePath));
        bool preloaded = false;
        // Preload finishes on a frame, not within the call, hence the Frame before the check.
        Config.Preload(() => preloaded = true);
        FrameLoop.Frame();
        Assert.True(preloaded);

        // The account service of the default connection config (GameConfig.PROD_CONFIG) is on this machine.
        var connection = Config.Load("connection")["prod"].As<Dictionary<string, string>>();
        Assert.StartsWith("http://127.0.0.1:", connection["allera_url"]);
        Assert.False(string.IsNullOrEmpty(connection["allera_key"]));

        CameraConfig camera = null;
        Config.Apply("camera", ref camera);
        Assert.Equal(40f, camera.sideLength);

        TerrainConfig[] terrains = null;
        Config.Apply("territories", ref terrains);
        var world = terrains.Single(t => t.role == ServerRole.World);
        Assert.Equal(new[] { "highlands", "lowlands" }, world.territories.Select(t => t.name));
        // The elevation at that point is 50, compared to three decimal places.
        Assert.Equal(50f, world.GetElevation(new Vector3(0f, 300f, 5f)), 3);

        // Every unit's tier has gun defaults, or SBConfig.ApplyGunDefaultsToUnits stops at it.
        List<GunDefaults> gunDefaults = null;
        Config.Apply("gunDefaults", ref gunDefaults);
        // The glob matches every file under Units, and the shipped set has three.
        var units = Config.FileManager.GetFilesByGlob("Units/**").Select(Config.Load).ToList();
        Assert.Equal(3, units.Count);
        foreach (var unit in units)
        {
            // A unit without a tier field counts as tier 0.
            int tier = unit.ContainsKey("tier") ? unit["tier"].As<int>() : 0;
            Assert.Contains(gunDefaults, d => d.GetTiers().Contains(tier));
        }

        // What the plane classes, guns, quest givers and units name is there.
        var unitNames = units.Select(u => u["templateName"].StringValue).ToList();
        // Each Items and Quests file holds several entries, so their values are flattened before
        // the ids are collected.
        var itemIds = Config.FileManager.GetFilesByGlob("Items/**").SelectMany(f => Config.Load(f).Values)
            .Select(i => i["id"].StringValue).ToList();
        foreach (var planeClass in Config.Load("playerclasses").Values)
        {
            Assert.Contains(planeClass["planeName"].StringValue, unitNames);
            foreach (var start in planeClass["startingItems"].Values)
                Assert.Contains(start["item"].StringValue, itemIds);
        }
        var bulletNames = Config.Load("bullets").Values.Select(b => b["name"].StringValue).ToList();
        foreach (var gun in Config.Load("gunlist")["gunTypes"].Values)
            Assert.Contains(gun["bulletPrefab"].StringValue, bulletNames);
        var questIds = Config.FileManager.GetFilesByGlob("Quests/**").SelectMany(f => Config.Load(f).Values)
            .Select(q => q["id"].StringValue).ToList();
        foreach (var giver in Config.Load("questGivers").Values)
            foreach (var quest in giver["permanentQuests"].Values)
                Assert.Contains(quest["id"].StringValue, questIds);
        var spawnRules = new List<SpawnRuleDef>();
        foreach (var rule in Config.Load("named_spawn_rules").Values)
            spawnRules.Add(rule.As<SpawnRuleDef>());
        // Only units that name a spawn rule are checked, against the rule ids found in
        // named_spawn_rules.
        foreach (var unit in units.Where(u => u.ContainsKey("spawnRuleId")))
            Assert.Contains(spawnRules, r => r.spawnRuleId == unit["spawnRuleId"].StringValue);
    }

    [Fact]
    public void ReifierFillsReadonlyFieldsAndHoldsAClassToItsMandatoryFieldsUnderTheLoadersOptions()
    {
        ConfigReifier.DefaultOptions = ConfigOptions.AllowMissingFields | ConfigOptions.AllowSuperfluousFields;

        // Effect specs (and gun types, mounts, plane variants) keep their values in readonly fields.
        Dictionary<string, EffectSpec> effects = null;
        // The readonly effect and effectTime are set from the document, while the missing
        // effectDamage stays at zero under AllowMissingFields.
        ConfigReifier.Reify(ref effects, Config.LoadDocFromString("burn: {effect: Burn, effectTime: 3}\n", "namedEffects"));
        Assert.Equal(EffectType.Burn, effects["burn"].effect);
        Assert.Equal(3f, effects["burn"].effectTime);
        Assert.Equal(0f, effects["burn"].effectDamage);

        // CameraConfig is ConfigMandatory as a class: a field left out fails whatever the options.
        var camera = File.ReadAllText(Path.Combine(ConfigsFolder, "camera.bytes"));
        CameraConfig config = null;
        var e = Assert.Throws<ParseException>(() =>
            ConfigReifier.Reify(ref config, Config.LoadDocFromString(camera.Replace("fov: 40\n", ""), "camera")));
        // The error message names the missing field in quotes.
        Assert.Contains("'fov'", e.Message);
    }

    /// <summary>
    /// A loader step that logs its name when started, reports half progress and returns a task the
    /// test owns. This lets the test hold the loader at the step or hand it an already faulted
    /// task.
    /// </summary>
    class Step : Loadable
    {
        readonly List<string> Log;
        readonly string Name;
        readonly UTask<bool> Task;

        public Step(List<string> log, string name, UTask<bool> task)
        {
            Log = log;
            Name = name;
            Task = task;
        }

        public UTask Start(IProgress<float> progress)
        {
            Log.Add(Name);
            progress.Report(0.5f);
            return Task;
        }
    }

    [Fact]
    public void GameLoaderRunsEachStepOnceTheOneBeforeCompletedAndGoesOnPastAFailure()
    {
        var log = new List<string>();
        var loader = new GameObject("GameLoader").AddComponent<GameLoader>();
        // pending is completed later by the test; failing is faulted before the loader starts.
        var pending = new UTask<bool>();
        var failing = new UTask<bool>();
        failing.CompleteFault(new InvalidOperationException("step failed"));
        loader.Add(new Step(log, "config", pending));
        loader.Add(new FuncLoadable(progress => { log.Add("text"); return UTask.CreateCompleted(); }));
        loader.Add(new Step(log, "failing", failing));
        loader.Add(new FuncLoadable(progress => { throw new InvalidOperationException("throws"); }));
        loader.Add(new FuncLoadable(progress => { log.Add("menu"); return UTask.CreateCompleted(); }));
        loader.StartLoading();

        // One frame starts only the first step, which waits on pending. With five steps, its 0.5
        // progress counts as 0.5 / 5 = 0.1 overall.
        FrameLoop.Frame();
        Assert.Equal(new[] { "config" }, log);
        Assert.Equal(0.1f, loader.Progress, 3);

        // Once pending completes, the rest run within one frame. The faulted task and the throwing
        // function do not stop the loader, so menu still starts and Progress reaches 1; the
        // throwing step logs nothing.
        pending.CompleteResult(true);
        FrameLoop.Frame();
        Assert.Equal(new[] { "config", "text", "failing", "menu" }, log);
        Assert.Equal(1f, loader.Progress);
    }
}
