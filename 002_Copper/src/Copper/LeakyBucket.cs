using System;

namespace Copper
{
/// <summary>
/// A rate limit: each accepted message adds one to the bucket, which drains at a steady rate. A
/// message that would make it overflow is refused, so bursts up to the capacity pass and the
/// lasting rate is the leak rate.
/// </summary>
public class LeakyBucket
{
  private readonly float m_capacity;
  private readonly float m_leakPerSecond;
  private double m_level;
  private double m_lastTime;

  public LeakyBucket(float capacity, float leakPerSecond)
  {
    m_capacity = capacity;
    m_leakPerSecond = leakPerSecond;
  }

  /// <summary>
  /// Drains the bucket up to now (seconds), then adds one if there is room.
  /// </summary>
  public bool TryAdd(double now)
  {
    m_level = Math.Max(0.0, m_level - (now - m_lastTime) * m_leakPerSecond);
    m_lastTime = now;
    if (m_level + 1.0 > m_capacity) return false;
    m_level += 1.0;
    return true;
  }
}
}
