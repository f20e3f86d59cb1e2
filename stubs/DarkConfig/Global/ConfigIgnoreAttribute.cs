// Stand-in for DarkConfig's ConfigIgnore attribute: the reifier neither reads nor expects the field.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ConfigIgnoreAttribute : Attribute
{
}
