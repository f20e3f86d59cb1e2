/*
 * Named scatter entries with sizes and rates, grouped in a set that holds their total rate.
 */
using System.Collections.Generic;

public class ScatterConfig
{
    public string name;
    public string size;
    public int rate;
    public int cumulativeRate;
}

public class ScatterConfigSet
{
    public List<ScatterConfig> entries = new List<ScatterConfig>();
    public int totalRate = 0;
}
