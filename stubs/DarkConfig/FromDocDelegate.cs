// Stand-in for DarkConfig's FromDocDelegate: a custom reifier, registered by type with ConfigReifier.Register.
namespace DarkConfig
{
    /// <summary>Returns the value read from doc; existing is the value held before, or null.</summary>
    public delegate object FromDocDelegate(object existing, DocNode doc);
}
