/*
 * Gathers integer counters from every registered source into a CSV file, one row per Collect call.
 * Sources report through a callback that sums values under "prefix.key" names. The first call
 * resolves the file path and writes a header of names; each call appends one row of values in the
 * dictionary's key order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VeldeNia.Common;

public static class StatsTracker{

	static bool initialized = false;
	
	static string filename;
	static HashSet<IStatsTrackerSource> sources = new HashSet<IStatsTrackerSource>();
	
	public interface IStatsTrackerSource{
		void StatsTracker_FillData(string prefix, Action<string, string, int> incFun);
	}
	
	public static void AddSource(IStatsTrackerSource source){
		sources.Add(source);
	}	
	public static void RemoveSource(IStatsTrackerSource source){
		sources.Remove(source);
	}
	
	public static void Collect(){
		using(AnomalyScript.Detector.Block("StatsTracker.Collect", 1)){
			if(!initialized){
				filename = LogFileHandler.GetShortLogLocation("stats.csv");	
			}
			
			Dictionary<string, int> stats = new Dictionary<string, int>();
			Action<string, string, int> incFun = (prefix, key, val) =>{
				string k = string.Format("{0}.{1}", prefix, key);
				// Repeated keys accumulate, so reports of 3 and 2 for prefix "net" and key "hits"
				// leave "net.hits" at 5.
				stats[k] = stats.GetDefault(k, 0) + val;
			};
			foreach(var source in sources){
				source.StatsTracker_FillData(null, incFun);
			}
			
			if(!initialized){
				// The header replaces any earlier file contents, and because initialized is static
				// this happens once per run.
				File.WriteAllText(filename, String.Join(",", stats.Keys.ToArray())+"\n");
			}
			File.AppendAllText(filename, String.Join(",", stats.Values.Select(it => string.Format("{0}", it)).ToArray())+"\n");
			
			initialized = true;
		}		
	}
}
