/*
 * Checks that config documents baked into a binary bundle come back intact under every compression
 * mode. It also checks that a trade config read back from such a bundle is reified with its
 * defaults and tag sets, and that a buff tag missing a mandatory field fails with a message naming
 * it. Baked turns YAML text into the file records that get serialized, and Dump flattens a parsed
 * tree into a string so two trees can be compared by equality. Reifier options are static, so each
 * test sets them itself before reifying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DarkConfig;
using VeldeNia.Common;
using Xunit;

public class DarkConfigTests
{
    /// <summary>
    /// Leaves out timeout and feeExtraCurrencyKey so their defaults show up, and gives the second
    /// list entry no extraTags so it reifies to null.
    /// </summary>
    const string TradeYaml =
        "itemTradeSlotLimit: 7\n" +
        "feeCurrencyKey: gems\n" +
        "retiredKey: 3\n" +
        "itemTradeValues:\n" +
        "  - extraTags: [rare, weapon]\n" +
        "    tier: 2\n" +
        "    value: 150\n" +
        "  - tier: 3\n" +
        "    value: 400\n";

    /// <summary>
    /// Forty near-identical entries give the compressors repetition to shrink, so the size check
    /// holds; each entry also carries a non-ASCII character, a ~ scalar and repeated list values.
    /// </summary>
    static string ItemsYaml()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < 40; i++)
            sb.Append("- id: item").Append(i).Append("\n  slot: Weapon\n  name: \"Bolt ").Append(i)
              .Append(" \u00e9\"\n  guns: [pea, pea, cannon]\n  note: ~\n");
        return sb.ToString();
    }

    /// <summary>
    /// Checksum and Size come straight from the string (Size is a char count) and Modified is a
    /// fixed UTC time, so each can be compared exactly after a round trip.
    /// </summary>
    static ConfigFileInfo Baked(string name, string yaml)
    {
        return new ConfigFileInfo
        {
            Name = name,
            Checksum = yaml.GetHashCode(),
            Size = yaml.Length,
            Modified = new DateTime(2019, 5, 6, 7, 8, 9, DateTimeKind.Utc),
            Parsed = Config.LoadDocFromString(yaml, name),
        };
    }

    /// <summary>
    /// Keys are bare and scalars quoted, and a null StringValue prints as ~, so a null scalar and
    /// an empty one ('') dump differently. Pair and list order are kept, so reordering also counts
    /// as a difference.
    /// </summary>
    static string Dump(DocNode node)
    {
        switch (node.Type)
        {
            case DocNodeType.Dictionary:
                return "{" + string.Join(",", node.Pairs.Select(p => p.Key + ":" + Dump(p.Value))) + "}";
            case DocNodeType.List:
                return "[" + string.Join(",", node.Values.Select(Dump)) + "]";
            case DocNodeType.Scalar:
                return node.StringValue == null ? "~" : "'" + node.StringValue + "'";
            default:
                return "error";
        }
    }

    [Fact]
    public void BundleKeepsItsDocumentsUnderEveryCompression()
    {
        var files = new List<ConfigFileInfo> { Baked("trade", TradeYaml), Baked("Items/weapons", ItemsYaml()) };
        long plainSize = 0;
        // The size check relies on None coming first in the enum's value order; otherwise
        // plainSize is still 0 and every compressed size fails it.
        foreach (BinarySerializer.CompressionEnum compression in Enum.GetValues(typeof(BinarySerializer.CompressionEnum)))
        {
            var written = new MemoryStream();
            new BinarySerializer().Serialize(files, written, compression);
            var bytes = written.ToArray();
            if (compression == BinarySerializer.CompressionEnum.None) plainSize = bytes.Length;
            else Assert.True(bytes.Length < plainSize, compression + " wrote " + bytes.Length + " bytes, plain " + plainSize);

            // A fresh serializer reads the bytes, so nothing from the write carries over.
            var read = new BinarySerializer().Deserialize(new MemoryStream(bytes));

            Assert.Equal(files.Count, read.Count);
            for (int i = 0; i < files.Count; i++)
            {
                Assert.Equal(files[i].Name, read[i].Name);
                Assert.Equal(files[i].Checksum, read[i].Checksum);
                Assert.Equal(files[i].Size, read[i].Size);
                Assert.Equal(files[i].Modified, read[i].Modified);
                Assert.Equal(Dump(files[i].Parsed), Dump(read[i].Parsed));
            }
        }
    }

    [Fact]
    public void TradeConfigReadFromTheBakedBundleKeepsDefaultsAndUsesTheTagReifier()
    {
        // A unique temporary path keeps parallel runs apart, and the finally block deletes the
        // file even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), "configBinary-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var file = File.Create(path))
                new BinarySerializer().Serialize(new List<ConfigFileInfo> { Baked("trade", TradeYaml) }, file,
                    BinarySerializer.CompressionEnum.LZMA);
            // As DarkConfigLoader.SetupDarkConfig sets the reifier up.
            ConfigReifier.DefaultOptions = ConfigOptions.AllowMissingFields | ConfigOptions.AllowSuperfluousFields;
            // Without this parser, the [rare, weapon] list could not become the TagSet that
            // extraTags needs.
            ConfigReifier.Register<TagSet>(TagsParser.TagSetFromDoc);

            var source = new BinarySource(path);
            Assert.True(source.CanLoadNow());
            bool loaded = false;
            // The flag is checked right after Preload returns, so the callback must run before
            // Preload returns.
            source.Preload(() => loaded = true);
            Assert.True(loaded);
            TradeConfig trade = null;
            // Passing a null reference makes Reify create the TradeConfig.
            ConfigReifier.Reify(ref trade, source.GetFiles().Single(f => f.Name == "trade").Parsed);

            Assert.Equal(7, trade.itemTradeSlotLimit);
            Assert.Equal("gems", trade.feeCurrencyKey);
            Assert.Equal(60f, trade.timeout);
            Assert.Equal("scrap", trade.feeExtraCurrencyKey);
            Assert.Equal(2, trade.itemTradeValues.Count);
            Assert.True(trade.itemTradeValues[0].extraTags.Has(Tag.Create("rare")));
            Assert.True(trade.itemTradeValues[0].extraTags.Has(Tag.Create("weapon")));
            Assert.Equal(150, trade.itemTradeValues[0].value);
            Assert.Null(trade.itemTradeValues[1].extraTags);
            Assert.Equal(3, trade.itemTradeValues[1].tier);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BuffTagWithoutItsMandatoryBuffsFailsNamingTheField()
    {
        // Missing fields are allowed by default, yet the reify below must still throw, so 'buffs'
        // is required whatever the options.
        ConfigReifier.DefaultOptions = ConfigOptions.AllowMissingFields | ConfigOptions.AllowSuperfluousFields;
        var doc = Config.LoadDocFromString("id: burning\nstacks: 2\n", "buffTags");
        BuffTagConfig buffTag = null;

        // As SBConfig reads each entry of "buffTags".
        var e = Assert.Throws<ParseException>(() => ConfigReifier.Reify(ref buffTag, doc, ConfigOptions.AllowExtraFields));

        // The message must quote the missing field and carry the document name given to
        // LoadDocFromString.
        Assert.Contains("'buffs'", e.Message);
        Assert.Contains("buffTags", e.Message);
    }
}
