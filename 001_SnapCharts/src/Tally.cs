/*
 * Keeps process-wide named integer counters in a static dictionary that is created on first use;
 * every entry point calls _init first, so no setup call is needed.
 */
using System.Collections.Generic;

public class Tally
{
  private static Dictionary<string, int> _tallies;

  
  private static void _init()
  {
    if (_tallies == null){
      _tallies = new Dictionary<string, int>();
    }
  }

  public static void tally(string name,int count=1) {
    _init();
    if (!_tallies.ContainsKey(name)){
      _tallies[name] = 0;
    }
    _tallies[name] += count;
  }

  public static int get(string name) {
    _init();
    
    // Reading an unknown name stores a zero entry, so that name then appears in getKeys.
    if (!_tallies.ContainsKey(name)){
      _tallies[name] = 0;
    }
    return _tallies[name];
  }
  
  public static List<string> getKeys()
  {
    var keys = new List<string>();
    getKeys(keys);
    return keys;
  }
  
  /// <summary>
  /// Appends to the given list without clearing it.
  /// </summary>
  public static void getKeys(List<string>keys)
  {
    _init();
    foreach (var item in _tallies)
    {
      keys.Add(item.Key);
    }
  }
  
  public static void reset(string name) {
    _init();
    _tallies[name] = 0;
  } 
}
