using UnityEngine;

namespace SnapCharts
{
  public static class Vector2Extensions
  {
    /// <summary>
    /// Component-wise product, e.g. (0.5, 0.25) by (200, 100) gives (100, 25).
    /// </summary>
    public static Vector2 MulPointwise(this Vector2 self, Vector2 o)
    {
      return new Vector2(self.x * o.x,self.y * o.y);
    }
  }
}
