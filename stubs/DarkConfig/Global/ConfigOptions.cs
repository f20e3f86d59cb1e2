// Stand-in for DarkConfig's ConfigOptions, with the names of the project's fork.
using System;

/// <summary>
/// How strict the reifier is. With None, a field missing from the document and a key that names no
/// field both fail. ConfigMandatory fields fail when missing under every option.
/// </summary>
[Flags]
public enum ConfigOptions
{
    None = 0,
    /// <summary>Keys of the document that name no field are skipped.</summary>
    AllowMissingExtraKeys = 1, AllowExtraFields = 1, AllowSuperfluousFields = 1,
    /// <summary>Fields missing from the document keep their values.</summary>
    AllowMissingFields = 2,
    /// <summary>Both of the above: only ConfigMandatory fields are checked (ItemConfig's documents hold
    /// an "actions" key that its FromDoc reads apart).</summary>
    AllowMissing_ExceptMandatory = 3,
    /// <summary>Keys of the document that name no field are skipped with a warning.</summary>
    DontErrorOnDeprecatedFields = 4,
    /// <summary>Fields missing from the document keep their values, with a warning.</summary>
    DontErrorOnMissingFields = 8,
}
