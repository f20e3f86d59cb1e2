using System;
using System.Globalization;

namespace Copper
{
/// <summary>
/// Names a peer of the network: the unique identifier that its transport announces to the peers
/// it connects with. Zero names no peer (None), so default(PeerId) is None.
/// </summary>
public struct PeerId : IEquatable<PeerId>
{
  public static readonly PeerId None = new PeerId(0);

  private readonly long m_id;

  public PeerId(long id)
  {
    m_id = id;
  }

  public long Value { get { return m_id; } }

  public bool IsValid { get { return m_id != 0; } }

  /// <summary>
  /// Reads the decimal form that ToString writes; throws FormatException on other text.
  /// </summary>
  public static PeerId FromString(string s)
  {
    return new PeerId(long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture));
  }

  public bool Equals(PeerId other)
  {
    return m_id == other.m_id;
  }

  public override bool Equals(object obj)
  {
    return obj is PeerId && Equals((PeerId)obj);
  }

  public override int GetHashCode()
  {
    return m_id.GetHashCode();
  }

  public static bool operator ==(PeerId a, PeerId b)
  {
    return a.m_id == b.m_id;
  }

  public static bool operator !=(PeerId a, PeerId b)
  {
    return a.m_id != b.m_id;
  }

  public override string ToString()
  {
    return m_id.ToString(CultureInfo.InvariantCulture);
  }
}
}
