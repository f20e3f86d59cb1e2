/*
 * Holds an optional cosmetic setup for a plane: three optional colors, a livery name and two
 * optional trail effect ids. An unset field means "keep what is there" when ApplyFrom layers one
 * decoration over another, while Copy overwrites every field. The static default builders use a
 * plane record's own decoration if it has any. Otherwise they fall back to the SBConfig unit
 * default colors and the variant config's decoration. LoadFromCharacterJson and
 * SaveToCharacterJson move data to and from JSON, where colors are hex strings and trails are
 * config ids, while the struct keeps trails as short net ids.
 */
using LitJson;
using Smooth.Algebraics;
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct Decoration
{
    public Color? color1;
    public Color? color2;
    public Color? color3;

    /// <summary>
    /// Trail ids are the short net ids of entries in SBConfig.TrailFXConfigs; the names used in
    /// JSON are resolved to these on load and back to names on save.
    /// </summary>
    public short? normalTrailId;
    public short? superTrailId;

    /// <summary>
    /// Null or empty both count as no livery for hasLivery and ApplyFrom.
    /// </summary>
    public string livery;

    public bool hasColor1 { get { return color1.HasValue; } }
    public bool hasColor2 { get { return color2.HasValue; } }
    public bool hasColor3 { get { return color3.HasValue; } }
    public bool hasLivery { get { return !String.IsNullOrEmpty(this.livery); } }
    public bool hasNormalTrail { get { return this.normalTrailId.HasValue; } }
    public bool hasSuperTrail { get { return this.superTrailId.HasValue; } }

    /// <summary>
    /// A freshly constructed struct returns false here, and the plane default builders treat false
    /// as "the plane has no decoration of its own".
    /// </summary>
    public bool HasDecoration
    {
        get
        {
            return hasColor1 || hasColor2 || hasColor3 || hasLivery || hasNormalTrail || hasSuperTrail;
        }
    }

    /// <summary>
    /// Returns null when the color is unset, so SaveToCharacterJson writes a null JSON value for
    /// it.
    /// </summary>
    public string hexColor1
    {
        get { return (color1.HasValue ? HexColorCache.Instance.Get(color1.Value) : null); }
    }

    public string hexColor2
    {
        get { return (color2.HasValue ? HexColorCache.Instance.Get(color2.Value) : null); }
    }

    public string hexColor3
    {
        get { return (color3.HasValue ? HexColorCache.Instance.Get(color3.Value) : null); }
    }

    /// <summary>
    /// Returns the trail config's string id, or an empty string when no trail is set;
    /// SaveToCharacterJson writes null instead for the same case.
    /// </summary>
    public string GetNormalTrailFXName(SBConfig sbc)
    {
        if (normalTrailId.HasValue)
        {
            return sbc.TrailFXConfigs.Get(normalTrailId.Value).id;
        }
        return String.Empty;
    }

    public string GetSuperTrailFXName(SBConfig sbc)
    {
        if (superTrailId.HasValue)
        {
            return sbc.TrailFXConfigs.Get(superTrailId.Value).id;
        }
        return String.Empty;
    }

    /// <summary>
    /// The texture is cached per combination of livery name, suffix and catalog.
    /// </summary>
    public Texture2D GetLiveryTexture(TextureCatalog textureCatalog, string liveryTexturSuffix)
    {
        return LiveryTextureCache.Instance.Get(Smooth.Algebraics.Tuple.Create(livery, liveryTexturSuffix, textureCatalog));
    }

    /// <summary>
    /// Overwrites every field, including with nulls, unlike ApplyFrom, which skips unset fields.
    /// </summary>
    public void Copy(Decoration decoration)
    {
        color1 = decoration.color1;
        color2 = decoration.color2;
        color3 = decoration.color3;
        livery = decoration.livery;

        normalTrailId = decoration.normalTrailId;
        superTrailId = decoration.superTrailId;
    }

    /// <summary>
    /// Only fields set on other replace ours. For example, with ours color1 red and color2 green,
    /// and other color1 unset and color2 blue, the result is red and blue. An empty livery on other
    /// leaves ours unchanged.
    /// </summary>
    public void ApplyFrom(Decoration other)
    {
        if (other.hasColor1)
            color1 = other.color1;
        if (other.hasColor2)
            color2 = other.color2;
        if (other.hasColor3)
            color3 = other.color3;
        if (other.hasLivery)
            livery = other.livery;
        if (other.hasNormalTrail)
            normalTrailId = other.normalTrailId;
        if (other.hasSuperTrail)
            superTrailId = other.superTrailId;
    }

    /// <summary>
    /// Returns false as soon as any field set on other already equals ours, even if other would
    /// change other fields. For example, if other sets color1 red and livery "x" and ours has
    /// color1 red and livery "y", the result is false. If other has nothing set, the result is
    /// true.
    /// </summary>
    public bool CouldApplyFrom(Decoration other)
    {
        if (other.hasColor1 && other.color1 == color1)
            return false;
        if (other.hasColor2 && other.color2 == color2)
            return false;
        if (other.hasColor3 && other.color3 == color3)
            return false;
        if (other.hasLivery && other.livery == livery)
            return false;
        if (other.hasNormalTrail && other.normalTrailId == normalTrailId)
            return false;
        if (other.hasSuperTrail && other.superTrailId == superTrailId)
            return false;

        return true;
    }

    /// <summary>
    /// Compares livery with string equality, so null and an empty string are unequal here even
    /// though both count as no livery.
    /// </summary>
    public static bool operator ==(Decoration a, Decoration b)
    {
        return (a.color1 == b.color1 && a.color2 == b.color2 && a.color3 == b.color3 && a.livery == b.livery && a.normalTrailId == b.normalTrailId && a.superTrailId == b.superTrailId);
    }

    public static bool operator !=(Decoration a, Decoration b)
    {
        return !(a == b);
    }

    public override string ToString()
    {
        return string.Format("Decoration col1={0} col2={1} col3={2} livery={3} trail={4}/{5}", color1, color2, color3, livery, normalTrailId, superTrailId);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is Decoration))
            return false;
        var a = (Decoration)obj;

        return (color1 == a.color1 && color2 == a.color2 && color3 == a.color3 && livery == a.livery && normalTrailId == a.normalTrailId && superTrailId == a.superTrailId);
    }

    /// <summary>
    /// Combines the fields that Equals compares by repeated multiply and add; in C#'s default
    /// unchecked context the arithmetic wraps silently on overflow.
    /// </summary>
    public override int GetHashCode()
    {
    var hashCode = -1757750501;
    hashCode = hashCode * -1521134295 + base.GetHashCode();
    hashCode = hashCode * -1521134295 + EqualityComparer<Color?>.Default.GetHashCode(color1);
    hashCode = hashCode * -1521134295 + EqualityComparer<Color?>.Default.GetHashCode(color2);
    hashCode = hashCode * -1521134295 + EqualityComparer<Color?>.Default.GetHashCode(color3);
    hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(livery);
    hashCode = hashCode * -1521134295 + normalTrailId.GetHashCode();
    hashCode = hashCode * -1521134295 + superTrailId.GetHashCode();
    return hashCode;
    }

    /// <summary>
    /// With no plane and no variant, the result is the unit default colors when sbc and its
    /// unitColors are present, otherwise all null; livery and trails are always null.
    /// </summary>
    public static Decoration GetDefault(SBConfig sbc)
    {
        var dec = new Decoration();
        ResetDecorationToDefault(ref dec, null, null, sbc);
        return dec;
    }

    public static Decoration GetPlaneOrDefaultDecoration(PlaneRecord plane, VariantConfig variantConfig, SBConfig sbc)
    {
        if (plane != null && plane.decoration.HasDecoration)
        {
            return plane.decoration;
        }

        var dec = new Decoration();
        // The unit colors come from the shared SBConfig.Instance, not the sbc argument.
        if (SBConfig.Instance != null && SBConfig.Instance.unitColors != null)
        {
            var unitColors = SBConfig.Instance.unitColors;
            dec.color1 = unitColors.defaultColor1;
            dec.color2 = unitColors.defaultColor2;
            dec.color3 = unitColors.defaultColor3;
        }
        // Fields set by the variant override the unit default colors assigned above.
        if (variantConfig != null)
        {
            dec.ApplyFrom(variantConfig.GetDecoration(sbc));
        }
        return dec;
    }

    public static void ResetDecorationToDefault(ref Decoration decoration, SBConfig sbc)
    {
        ResetDecorationToDefault(ref decoration, null, null, sbc);
    }

    /// <summary>
    /// If the plane has its own decoration, it is copied in unless it already equals ours.
    /// Otherwise livery and trails are cleared. The colors then come from the variant, from the
    /// unit defaults, or become null, in that order of preference.
    /// </summary>
    public static void ResetDecorationToDefault(ref Decoration decoration, PlaneRecord plane, VariantConfig variantConfig, SBConfig sbc)
    {
        if (plane != null && plane.decoration.HasDecoration)
        {
            if (decoration == plane.decoration)
                return;

            decoration.Copy(plane.decoration);
            return;
        }

        decoration.livery = null;
        decoration.normalTrailId = null;
        decoration.superTrailId = null;
        if (variantConfig != null)
        {
            // ApplyFrom keeps the incoming colors wherever the variant leaves a color unset.
            decoration.ApplyFrom(variantConfig.GetDecoration(sbc));
        }
        else if (sbc != null && sbc.unitColors != null)
        {
            var unitColors = SBConfig.Instance.unitColors;
            decoration.color1 = unitColors.defaultColor1;
            decoration.color2 = unitColors.defaultColor2;
            decoration.color3 = unitColors.defaultColor3;
        }
        else
        {
            decoration.color1 = null;
            decoration.color2 = null;
            decoration.color3 = null;
        }
    }

    /// <summary>
    /// Any exception thrown by the hex conversion is logged as a warning and turned into an unset
    /// color, so one bad value doesn't abort loading.
    /// </summary>
    static Color? HexToColorSafe(string hex)
    {
        try
        {
            return hex.HexToColor();
        }
        catch (Exception e)
        {
            Jot.Warn("Failed to parse string with error", e.Message, hex);
            return null;
        }
    }

    /// <summary>
    /// Missing keys read as null. A trail name not found in TrailFXConfigs is logged as an error
    /// and leaves that trail unset, while the rest of the decoration still loads.
    /// </summary>
    public static Decoration LoadFromCharacterJson(string characterId, JsonData data, SBConfig sbc)
    {
        var decoration = new Decoration();
        decoration.color1 = HexToColorSafe(data.GetChildS("extraCol1", null));
        decoration.color2 = HexToColorSafe(data.GetChildS("extraCol2", null));
        decoration.color3 = HexToColorSafe(data.GetChildS("extraCol3", null));
        decoration.livery = data.GetChildS("livery", null);

        // normal trails
        string normalTrailName = data.GetChildS("normalTrail", null);
        if (!String.IsNullOrEmpty(normalTrailName))
        {
            var normalTrailConfig = sbc.TrailFXConfigs.Get(normalTrailName);
            if (normalTrailConfig == null)
            {
                Jot.Error("No normal trail fx found with name", normalTrailName, "on character", characterId, ". Check trail_fx.bytes");
            }
            else
            {
                // Stores the config's short net id, not the name read from JSON.
                decoration.normalTrailId = normalTrailConfig.netIdShort;
            }
        }

        // super trails
        string superTrailName = data.GetChildS("superTrail", null);
        if (!String.IsNullOrEmpty(superTrailName))
        {
            var superTrailConfig = sbc.TrailFXConfigs.Get(superTrailName); 
            if (superTrailConfig == null)
            {
                Jot.Error("No super trail fx found with name", superTrailName, "on character", characterId, ". Check trail_fx.bytes");
            }
            else
            {
                decoration.superTrailId = superTrailConfig.netIdShort;
            }
        }

        return decoration;
    }

    /// <summary>
    /// Unset colors, livery and trails are written as null; trail ids are turned back into their
    /// config names by looking them up in sbc.
    /// </summary>
    public void SaveToCharacterJson(JsonData data, SBConfig sbc)
    {
        data["extraCol1"] = hexColor1;
        data["extraCol2"] = hexColor2;
        data["extraCol3"] = hexColor3;
        data["livery"] = livery;

        // save normal trail
        data["normalTrail"] = (normalTrailId.HasValue) ? sbc.TrailFXConfigs.Get(normalTrailId.Value).id : null;

        // save super trail
        data["superTrail"] = (superTrailId.HasValue) ? sbc.TrailFXConfigs.Get(superTrailId.Value).id : null;
    }
}
