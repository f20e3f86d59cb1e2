/*
 * Field-only holders for quest state: a player's quest progress with one goalProgress entry per
 * goal index, the result of a previous attempt, a quest offered by a giver, and one reward entry.
 */
using System;
using System.Collections.Generic;

public class PlayerQuestData
{
	public string configId;
	public int configHash;
	public int seed;

	public DateTime startTime;
	public DateTime endTime;

	public string completeAtGiver;
	public DateTime playerStartTime;

	public float[] goalProgress;

	public List<string> triggeredEvents;
}

public class PlayerPreviousQuestData
{
    public DateTime lastTime;
    public bool successful;
}

public class GiverQuestData
{
	public string configId;
	public int configHash;
	public int seed;

	public DateTime startTime;
	public DateTime endTime;
}

public class QuestRewardData
{
	public QuestRewardType type;
	public string id;
	public int data;
	public EquipmentSlot? slot;
	public float probWeight;
	public string probCategory;
}
