namespace Copper
{
/// <summary>
/// How a pure client steers its chosen server time towards the one TimeSync measures: within
/// Limit seconds of error the step is stretched or shrunk by up to Strength, filtered by LerpF;
/// beyond it, or when not IsEnabled, the clock jumps.
/// </summary>
public static class TimeSyncConfig
{
  public static bool IsEnabled = true;
  public static float Limit = 0.1f;
  public static float LerpF = 0.1f;
  public static float Strength = 0.5f;
}
}
