/*
 * Equates PlaneSelectionEnum values directly and hashes each by its integer value;
 * PlaneSelectionStateMachine passes it to its base.
 */
using System.Collections.Generic;

public class PlaneSelectionEnumComparer : IEqualityComparer<PlaneSelectionEnum>
{
  public PlaneSelectionEnumComparer() { }
  public bool Equals(PlaneSelectionEnum a, PlaneSelectionEnum b) {
    return a == b;
  }
  public int GetHashCode(PlaneSelectionEnum obj) {
    return (int)obj;
  }
}
