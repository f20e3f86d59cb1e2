/// <summary>
/// Queues newConfig for CooldownBase + CooldownModdable × cooldownMod; for example, base 2,
/// moddable 4 and mod 0.5 give 4.
/// </summary>
public static class CooldownHelpers
{
    public static void AddCooldown(this TimedList<ICooldownConfig, EquipmentSlot> cooldownList, ICooldownConfig newConfig, bool isPaused, EquipmentSlot pauseId, float cooldownMod)
    {
        cooldownList.Add(newConfig, newConfig.CooldownBase + newConfig.CooldownModdable * cooldownMod, isPaused, pauseId);
    }
}
