/*
 * Builds a quest instance from a config, spanning DateTime.MinValue to DateTime.MaxValue and
 * reusing the config's id.
 */
using System;

public class PermanentQuestInstance : QuestInstance
{
	public PermanentQuestInstance(QuestConfig config)
		: base(config, 0, DateTime.MinValue, DateTime.MaxValue, null)
	{
		id = config.id;
	}
}
