// Stand-in for DarkConfig's global ConfigMandatory attribute. On a field: the field must be in the
// document, whatever the options. On a class: so must every field without ConfigAllowMissing.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct)]
public class ConfigMandatoryAttribute : Attribute
{
}
