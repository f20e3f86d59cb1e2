/*
 * Pairs a name with a Unity texture and prints both in ToString.
 */
using System;
using UnityEngine;

[Serializable]
public class TextureAsset
{
    public string name;
    public Texture2D textureAsset;

    public override string ToString()
    {
        return string.Format("TextureAsset({0}, {1})", name, textureAsset);
    }
}
