using UnityEngine;
using System.Collections.Generic;

/*
	A simple utility to track simple statistics about simple values.

	I think "Stats.get("some event name").log([time it the thing took or whatever])" is the simplest use.
	Only the most recent values (numToKeep) are kept; older ones are dropped as new ones are logged.
 */

public class Stats
{
	/// <summary>
	/// Shared registry keyed by name; created lazily by _init, and every static entry point calls
	/// _init first.
	/// </summary>
	private static Dictionary<string, Stats> _allStats;

	/// <summary>
	/// Reused scratch list so low/high/median/decile do not allocate each call. It is per instance,
	/// so calls on one instance must not overlap.
	/// </summary>
	private List<float> s_tempHistory = new List<float>(); 

	private List<float> _history;
	private float _last;
	private int _keep;
	
	public Stats(int numToKeep=20) {
		_keep = numToKeep;
		_history = new List<float>();
	}

	private static void _init(){
		if (_allStats == null){
			_allStats = new Dictionary<string, Stats>();
		}
	}

	public static void logByName(string statName, float value){
		_init();
		if (!_allStats.ContainsKey(statName)){
			// Stats created by name always keep 20 samples.
			_allStats[statName] = new Stats(20);
		}
		_allStats[statName].log(value);
	}
	
	public void log(float value){
		_last = value;
		_history.Add(value);
		// Drops the oldest samples from the front. Example: keep 20, 21 entries gives toRemove 1.
		// RemoveRange shifts the list, so each log costs O(keep).
		if (_history.Count > _keep){
			int toRemove = _history.Count - _keep;
			_history.RemoveRange(0, toRemove);
		}
	}

	public static List<string> getKeys(){
		_init();
		List<string> ret = new List<string>();
		foreach (KeyValuePair<string, Stats> entry in _allStats)
		{
			ret.Add(entry.Key);
		}
		return ret;
	}

	public static Stats get(string statName) {
		_init();
	
		if (!_allStats.ContainsKey(statName)){
			_allStats[statName] = new Stats(20);
		}
		return _allStats[statName];
	}

	private int _compare(float a, float b){
		if (a > b){
			return 1;
		}
		else if (a < b){
			return -1;
		}
		else{ //  a == b
			return 0;
		}
	}

	/*
		Simple accessors.
	**/

	public float last(){
		// Returns 0 before anything is logged, while _history may already have dropped the value
		// only if keep is 0.
		return _last;
	}
	public List<float> SortedHistory() {
		List<float> sorted = new List<float>();
		SortedHistory(sorted);
		return sorted;
	}
	// give the caller a way to avoid alloing
	public void SortedHistory(List<float> s) {
		// Appends to s without clearing it, so callers must pass an empty list.
		for(int i = 0; i < _history.Count; i++){
			s.Add(_history[i]);
		}
		s.Sort();
	}
	public float low(){
		if (_history.Count < 1){
			return 0;
		}
		
		this.s_tempHistory.Clear();
		this.SortedHistory(this.s_tempHistory);
		return this.s_tempHistory[0];
	}

	public float high(){
		if (_history.Count < 1){
			return 0;
		}

		this.s_tempHistory.Clear();
		this.SortedHistory(this.s_tempHistory);
		// Indexes with _history.Count, which equals s_tempHistory.Count only because the list was
		// cleared just before.
		return this.s_tempHistory[_history.Count - 1];
	}
	public float median(){
		if (_history.Count < 1){
			return 0;
		}

		this.s_tempHistory.Clear();
		this.SortedHistory(this.s_tempHistory);
		// For even counts this takes the upper of the two middle values. Example: 4 samples gives
		// index 2.
		return this.s_tempHistory[_history.Count / 2];
	}
	public List<float> history(){
		// Returns the live list; changes by the caller alter the stats.
		return _history;
	}
	
	/*
		given an amount.. 0..10.. give the value at that index into 10 equal chunks of the array of values, sorted from smallest to largest
	 **/
	public float decile(int dec){
		if (_history.Count < 1){
			return 0;
		}

		// Example: 20 samples, dec 5 gives index 10; dec 10 gives 20, clamped to 19. Negative dec
		// clamps to 0.
		int idx = Mathf.Min(_history.Count - 1, Mathf.Max(0, dec * _history.Count / 10));

		this.s_tempHistory.Clear();
		this.SortedHistory(this.s_tempHistory);
		return this.s_tempHistory[idx];
	}

	public float sum(){
		float sum = 0;
		for(int i = 0; i < _history.Count; i++){
			sum += _history[i];
		}
		return sum;
	}

	public float average(){
		// Empty history reports 0 rather than dividing by zero, as low, high and median do.
		if (_history.Count < 1){
			return 0;
		}
		return sum() / _history.Count;
	}
}
