// Stand-in for DarkConfig's ReloadDelegate: the callback of Config.Load.
namespace DarkConfig
{
    /// <summary>Gets the document on load and on each reload; returning false stops the reloads.</summary>
    public delegate bool ReloadDelegate(DocNode doc);
}
