/*
 * Groups server and mirror player scripts, a player record and their last comparison.
 */
using UnityEngine;

	public class AuditLink
	{
		public PlayerScript ServerPlayerScript;
		public PlayerScript MirrorPlayerScript;
		public PlayerRecord PlayerRecord;
		
		public LinearTimeSeriesProcessor.CompareResult LastCompareResult;
	}
