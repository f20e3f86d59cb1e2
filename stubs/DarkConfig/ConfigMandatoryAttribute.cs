// Stand-in for the ConfigMandatory attribute as the project's DarkConfig fork also names it,
// DarkConfig.ConfigMandatory; it means what the global one means.
namespace DarkConfig
{
    public class ConfigMandatoryAttribute : global::ConfigMandatoryAttribute
    {
    }
}
