using System;
using System.Text;

namespace Copper
{
/// <summary>
/// The network layer's error log. It writes nowhere itself: each error goes, as one line, to the
/// handlers of ErrorDelegate (the game hangs its own loggers there).
/// </summary>
public class Log
{
  public event Action<string> ErrorDelegate;

  /// <summary>
  /// Joins the parts with spaces, null as "null".
  /// </summary>
  public void Error(params object[] parts)
  {
    var handler = ErrorDelegate;
    if (handler == null) return;
    var sb = new StringBuilder();
    for (int i = 0; i < parts.Length; i++)
    {
      if (i > 0) sb.Append(' ');
      sb.Append(parts[i] == null ? "null" : parts[i].ToString());
    }
    handler(sb.ToString());
  }
}
}
