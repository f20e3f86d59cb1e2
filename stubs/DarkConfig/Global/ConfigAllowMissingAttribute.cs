// Stand-in for DarkConfig's ConfigAllowMissing attribute. On a field: the field keeps its value when
// the document lacks it. On a class: so does every field without ConfigMandatory.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct)]
public class ConfigAllowMissingAttribute : Attribute
{
}
