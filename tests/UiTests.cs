/*
 * Loads the shipped text tables and checks TextMachine's lookups against them. LoadShippedTexts
 * packs the matching config files into an in-memory bundle, hands it to DarkConfig as a byte
 * source and preloads it, and only after the preload callback has fired runs TextMachine.Init. The
 * test then covers locales, formatting, references into other tables and what each getter returns
 * for a key that is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DarkConfig;
using UnityEngine;
using Xunit;

public partial class UiTests
{
    /// <summary>
    /// Bakes the localisation documents of Assets/Resources/Configs into a bundle, as the build
    /// does, preloads it through DarkConfig and runs TextMachine.Init, as the start does after
    /// DarkConfigLoader.
    /// </summary>
    static void LoadShippedTexts()
    {
        string configs = Path.Combine(Application.dataPath, "Resources", "Configs");
        var files = new List<ConfigFileInfo>();
        foreach (string path in Directory.GetFiles(configs, "*.bytes", SearchOption.AllDirectories))
        {
            // The name is the path below Configs without its extension and with forward slashes,
            // so names compare equal on Windows too.
            string name = Path.ChangeExtension(Path.GetRelativePath(configs, path), null).Replace('\\', '/');
            // Only TextMachine's main document and the files in its tables folder go into the
            // bundle; every other config is skipped.
            if (name != TextMachine.ConfigName && !name.StartsWith(TextMachine.TablesFolder + "/"))
            {
                continue;
            }
            string yaml = File.ReadAllText(path);
            // Checksum, size and time are taken from the text itself, and each entry carries its
            // document already parsed.
            files.Add(new ConfigFileInfo { Name = name, Checksum = yaml.GetHashCode(), Size = yaml.Length, Modified = DateTime.UtcNow, Parsed = Config.LoadDocFromString(yaml, name) });
        }
        var bundle = new MemoryStream();
        // Serialized uncompressed into memory; those bytes become the source the file manager
        // reads from.
        new BinarySerializer().Serialize(files, bundle, BinarySerializer.CompressionEnum.None);
        Config.FileManager.AddSource(new ByteSource(bundle.ToArray()));
        bool preloaded = false;
        Config.Preload(() => preloaded = true);
        // The preload finishes on the frame loop, so one frame must run before its callback has
        // fired.
        FrameLoop.Frame();
        Assert.True(preloaded);

        TextMachine.Init();
    }

    [Fact]
    public void TextMachineLooksUpTheShippedTablesAndFallsBackOnMissingKeys()
    {
        LoadShippedTexts();
        int refreshes = 0;
        Action onRefresh = () => refreshes++;
        TextMachine.RefreshNecessary += onRefresh;
        TextMachine.TriggerRefresh();
        // Unsubscribed at once so later tests don't count into this handler.
        TextMachine.RefreshNecessary -= onRefresh;

        Assert.Equal(1, refreshes);
        Assert.Equal("en", TextMachine.CurrentLocale.id);
        Assert.Equal(new[] { "English", "Deutsch" }, TextMachine.GetLocaleNames());
        Assert.Equal("Sign in", TextMachine.GetUI("login_sign_in"));

        // Format placeholders, and a format that does not fit its arguments.
        Assert.Equal("Attempt 3", TextMachine.FormatSafeUI("status_reconnecting_subtitle", 3));
        // Without an argument the format is returned untouched, placeholder and all.
        Assert.Equal("Attempt {0}", TextMachine.FormatSafeUI("status_reconnecting_subtitle"));
        Assert.Equal("3rd", TextMachine.GetNth(3));
        Assert.Equal("12th", TextMachine.GetNth(12));
        // 7509 seconds give 2 hours and 5 minutes; the 9 seconds are dropped.
        Assert.Equal("2h 5m", TextMachine.GetDuration(2 * 3600 + 5 * 60 + 9));

        // A reference to another table's entry is filled in only with replacements.
        Assert.Equal("Flying to <dungeons:Nexus.name>...", TextMachine.GetUI("status_connecting_nexus"));
        Assert.Equal("Flying to the Nexus...", TextMachine.GetUIWithReplacements("status_connecting_nexus"));
        // A reference to an entry that doesn't exist is left as it is.
        Assert.Equal("<dungeons:Atlantis.name>", TextMachine.ReplacePlaceholders("<dungeons:Atlantis.name>"));

        // Missing keys give what the callers expect.
        Assert.Equal("no_such_key", TextMachine.GetUI("no_such_key"));
        Assert.Equal("ghost", TextMachine.GetUnitName("ghost"));
        Assert.Null(TextMachine.GetDungeonNameOrNull("Atlantis"));
        // An unknown dungeon gives null from the OrNull getter, the last part of its key from the
        // plain getter, and tier 0.
        Assert.Equal("name", TextMachine.GetDungeonName("Atlantis"));
        Assert.Equal(0, TextMachine.GetDungeonTier("Atlantis"));
        Assert.Equal("the Nexus", TextMachine.GetDungeonName("Nexus"));
        // Product names come back empty by default, and as the key itself when the second argument
        // is false.
        Assert.Equal(string.Empty, TextMachine.GetStoreProductName("crate"));
        Assert.Equal("crate", TextMachine.GetStoreProductName("crate", false));
        Assert.Equal("festival", TextMachine.GetEventField("festival", "header_image"));
        var rng = VeldeNia.Common.Rng.Create(1);
        Assert.Null(TextMachine.GetBark("no_bark", ref rng));
    }
}
