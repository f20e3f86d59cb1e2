// Bakes the config documents (YAML, *.bytes, under Assets/Resources/Configs) into the one bundle
// the game reads (Assets/StreamingAssets/configBinary), with the game's own BinarySerializer,
// uncompressed and unencrypted, as the build pipeline did. Each document is named by its path
// under the folder, without ".bytes" ("global", "Units/player_biplane"). The host and the tests
// share this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DarkConfig;

public static class ConfigBake
{
    public static void Bake(string configsFolder, string bundlePath)
    {
        var paths = Directory.GetFiles(configsFolder, "*.bytes", SearchOption.AllDirectories);
        Array.Sort(paths, StringComparer.Ordinal);
        var files = new List<ConfigFileInfo>();
        foreach (var path in paths)
        {
            var name = Path.GetRelativePath(configsFolder, path).Replace('\\', '/');
            name = name.Substring(0, name.Length - ".bytes".Length);
            var text = File.ReadAllText(path);
            files.Add(new ConfigFileInfo
            {
                Name = name,
                Checksum = Checksum(Encoding.UTF8.GetBytes(text)),
                Size = text.Length,
                Modified = File.GetLastWriteTimeUtc(path),
                Parsed = Config.LoadDocFromString(text, name),
            });
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(bundlePath)));
        // written beside it and moved into place, so programs started together each read a whole bundle
        string written = bundlePath + "." + Environment.ProcessId;
        using (var bundle = File.Create(written))
            new BinarySerializer().Serialize(files, bundle, BinarySerializer.CompressionEnum.None, BinarySerializer.EncryptionEnum.None);
        File.Move(written, bundlePath, true);
    }

    /// <summary>FNV-1a over the file's bytes.</summary>
    static int Checksum(byte[] bytes)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (var b in bytes)
                hash = (hash ^ b) * 16777619;
            return hash;
        }
    }
}
