/*
 * Represents one running buff: a config plus when, on which server process and for which character
 * it started. From these it answers expiry, plane scope, HUD values and dialogue. The main
 * constructor derives the end time from config.expireAfter and collects every buff tag config
 * whose list names this buff's id. Equality and hashing use config, start time, process id and
 * character id; GetPersistData copies out the same values, saving the id in place of the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VeldeNia.Common;
using UnityEngine;

public class BuffInstance
{
    public readonly BuffConfig config;
    public readonly DateTime startTime;
    public readonly string startProcId;
    public readonly string startCharacterId;
    public readonly DateTime endTime;
    public readonly List<BuffTagConfig> tags;

    /// <summary>
    /// Sets only the time window; config and tags stay null, and the virtual title and HUD
    /// properties are the members a subclass can override.
    /// </summary>
    protected BuffInstance(DateTime startTime, DateTime endTime)
    {
        this.config = null;
        this.startTime = startTime;
        this.endTime = endTime;
        this.startCharacterId = null;
    }

    public BuffInstance(BuffConfig config, DateTime startTime, string startProcId, string startCharacterId)
    {
        this.config = config;
        this.startTime = startTime;
        this.startProcId = startProcId;
        this.startCharacterId = startCharacterId;

        // A zero expireAfter means the buff never times out, so endTime becomes DateTime.MaxValue;
        // otherwise a 30-minute expireAfter ends it 30 minutes after startTime.
        if (config.expireAfter != TimeSpan.Zero)
        {
            this.endTime = startTime + config.expireAfter;
        }
        else
        {
            this.endTime = DateTime.MaxValue;
        }

        // ===== INIT TAG CONFIG ======
        var buffTagConfigs = SBConfig.Instance.buffTagConfigs;
        // A tag config applies when its buffs collection contains this buff's id, so one buff can
        // carry several tags.
        tags = new List<BuffTagConfig>();
        foreach (var tagConfig in buffTagConfigs)
        {
            if (tagConfig.buffs.Contains(this.id))
            {
                tags.Add(tagConfig);
            }
        }
        // ============================

    }
    public string id { get { return this.config.id; } }

    /// <summary>
    /// Two instances match when they share the same config object and the same start time, process
    /// id and character id.
    /// </summary>
    public bool Equals(BuffInstance otherBuff)
    {
        if (otherBuff == null || this == null)
        {
            return (otherBuff == null && this == null);
        }
        return this.config == otherBuff.config &&
            this.startTime == otherBuff.startTime &&
            this.startProcId == otherBuff.startProcId &&
            this.startCharacterId == otherBuff.startCharacterId;
    }
    /// <summary>
    /// Mixes the same fields Equals compares, using the config's id, by multiplying by 31 from a
    /// seed of 23.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 23;
        hash = (hash * 31) + this.config.id.GetHashCode();
        hash = (hash * 31) + this.startTime.GetHashCode();
        hash = (hash * 31) + this.startProcId.GetHashCode();
        hash = (hash * 31) + this.startCharacterId.GetHashCode();
        return hash;
    }

    /// <summary>
    /// Only buffs whose config sets expireOnServerLeave expire this way, and only when checked from
    /// a process other than the one they started on.
    /// </summary>
    public bool HasExpiredByServer(string procId)
    {
        return config.expireOnServerLeave && this.startProcId != procId;
    }

    /// <summary>
    /// Strictly after endTime, so a buff ending at DateTime.MaxValue never reports expired.
    /// </summary>
    public bool HasExpiredByTime(DateTime time)
    {
        return this.endTime < time;
    }

    /// <summary>
    /// Buffs not attached to a plane apply to every character; attached ones apply only to the
    /// character they started on.
    /// </summary>
    public bool IsActiveForPlane(string characterId)
    {
        return !config.attachToPlane || this.startCharacterId == characterId;
    }

    public virtual string title { get { return TextMachine.GetBuffTitle(this.id); } }

    public int stacks { get { return this.config.stacks; } }

    public BuffStackOverflowRule stackOverflowRule { get { return this.config.stackOverflowRule; } }

    public Dictionary<string, BuffDialogueConfig[]> dialogue { get { return this.config.dialogue; } }

    public virtual bool hudVisible { get { return this.config.hudVisible; } }

    public virtual Color hudColorBackground { get { return this.config.hudColorBackground; } }

    public virtual Color hudColorBar { get { return this.config.hudColorBar; } }

    public virtual bool hudStacks { get { return this.config.hudStacks; } }

    public virtual float hudSortPriority { get { return this.config.hudSortPriority; } }

    public override string ToString()
    {
        return string.Format("Buff(id={0}, startTime={1}, startProcId={2}, startCharacterId={3})",
            this.id, this.startTime, this.startProcId, this.startCharacterId);
    }

    /// <summary>
    /// Saves the id instead of the config; endTime and tags are not saved, since the main
    /// constructor derives both from the config and start time.
    /// </summary>
    public BuffPersistData GetPersistData()
    {
        var persistData = new BuffPersistData();
        persistData.id = this.id;
        persistData.startTime = this.startTime;
        persistData.startProcId = this.startProcId;
        persistData.startCharacterId = this.startCharacterId;
        return persistData;
    }

    /// <summary>
    /// Returns true only when at least one speech line was built and sent; conversation entries
    /// start their conversation directly and add nothing to the batch. runningTime carries each
    /// line's delay plus lifetime forward, so a line with delay 0.5 and lifetime 3 makes the next
    /// one start at 3.5 plus its own delay.
    /// </summary>
    public bool DialogueOnEvent(string eventName)
    {
        if (this.dialogue == null)
        {
            return false;
        }

        var dialogueObj = this.dialogue.GetDefault(eventName, null);
        if (dialogueObj == null)
        {
            return false;
        }
        List<BatchSpeechData> speechDatas = new List<BatchSpeechData>();
        float runningTime = 0;
        var rng = Rng.Create(DateTime.UtcNow);

        foreach (var dialogueConfig in dialogueObj)
        {

            BatchSpeechData speechData = CreateBatchedDialogue(dialogueConfig, ref rng, runningTime);

            if (speechData != null)
            {
                speechDatas.Add(speechData);
                runningTime = speechData.delay + speechData.lifetime;
            }
        }
        if (speechDatas.Count > 0)
        {
            var activeUnit = UnitScript.localPlayerUnitScript;

            // With no local player unit the batch is sent with id 0.
            int id = (activeUnit == null) ? 0 : activeUnit.shortId;
            DialogueManager.Instance.BatchSpeech(id, speechDatas);

            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when there are no options, when the picked option is a conversation, or when no
    /// text is found.
    /// </summary>
    private BatchSpeechData CreateBatchedDialogue(BuffDialogueConfig dialogueConfig, ref Rng rng, float runningTime)
    {
        SpeechOption speech = null;
        if (dialogueConfig.speechOptions != null && dialogueConfig.speechOptions.Length > 0)
        {
            // if we have multiple speech options, pick one randomly based on weights.
            float weightSum = 0;
            for (int i = 0; i < dialogueConfig.speechOptions.Length; i++)
            {
                weightSum += dialogueConfig.speechOptions[i].weight;
            }
            // Weights 1 and 3 give a sum of 4; a random value of 0.5 gives 2, the first running
            // sum of 1 is below it, and the second, 4, picks option two.
            float randomWeight = UnityEngine.Random.value * weightSum;
            float runningWeightSum = 0;
            for (int i = 0; i < dialogueConfig.speechOptions.Length; i++)
            {
                runningWeightSum += dialogueConfig.speechOptions[i].weight;
                if (runningWeightSum >= randomWeight)
                {
                    speech = dialogueConfig.speechOptions[i];
                    break;
                }
            }
        }

        if (speech != null)
        {
            // if it's a conversation, directly trigger the conversation and let it handle dialogue waits.
            if ((speech.format & AISpeechFormat.Conversation) > 0)
            {
                GameClient.Instance.StartConversationWithClientTrigger(speech.barkKey, true, false);

                return null;
            }

            string message = speech.nonLocalizedText;

            if (message == null && !string.IsNullOrEmpty(speech.barkKey))
            {
                message = TextMachine.GetBark(speech.barkKey, ref rng);
            }

            if (message != null)
            {
                message = TextMachine.ReplacePlaceholders(message);
                float lifetime = dialogueConfig.time;

                // A negative configured time asks QuestManager for a lifetime based on the
                // message.
                if (lifetime < 0f)
                {
                    lifetime = QuestManager.GetDialogueLifetime(message);
                }

                float delay = runningTime; // if this is the first speech, delay is 0. Otherwise it is previous speech's delay + lifetime.

                if (dialogueConfig.delay > -999f) // use the actual dialogueConfig.delay if it is valid.
                {
                    delay += dialogueConfig.delay;
                }
                else  // otherwise, use globalConfig.dialogueDefaultDelay.
                {
                    delay += SBConfig.Instance.GetGlobalConfig().dialogueDefaultDelay;
                }

                // Clamping to 0 keeps a negative configured delay from producing a negative start
                // time.
                if (delay < 0f)
                {
                    delay = 0f;
                }

                return new BatchSpeechData()
                {
                    format = (AISpeechFormat)speech.format,
                    portrait = speech.portrait,
                    message = message,
                    lifetime = lifetime,
                    delay = delay
                };
            }
        }
        return null;
    }
}
