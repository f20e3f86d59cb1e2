/*
 * Runs timed effect sequences on entities. Each Update advances every sequence's clock by the
 * frame time and shows, through the player HUD, each step whose time has come. A sequence is
 * dropped once its unit is inactive, its shortId differs from the one captured at start, or no
 * steps remain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectSequenceManager
{
    struct RunningSequence
    {
        public Entity unit;
        public int shortId;
        public InstantEffectConfig fxConf;
        public int nextStepIdx;
        public float currentTime;
        public Vector3 offset;
        public float scale;
    };
    private List<RunningSequence> running = new List<RunningSequence>(20);

    public void StartSequence(InstantEffectConfig fxConf, Entity unit, Vector3 offset, float scale)
    {
        RunningSequence seq = new RunningSequence();
        seq.unit = unit;
        seq.shortId = unit.shortId;
        seq.offset = offset;
        seq.scale = scale;
        seq.fxConf = fxConf;
        seq.nextStepIdx = 0;
        seq.currentTime = 0f;
        running.Add(seq);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < running.Count; i++)
        {
            // RunningSequence is a struct, so this is a copy; the write back at the end of the
            // loop is what keeps the advanced time and step index.
            RunningSequence seq = running[i];

            bool done = false;
            if (!seq.unit.gameObject.activeSelf)
                done = true;
            if (seq.unit.shortId != seq.shortId)
                done = true;
            if (seq.nextStepIdx >= seq.fxConf.steps.Count)
                done = true;

            if (done)
            {
                running.RemoveAt(i);
                i--;
                continue;
            }

            seq.currentTime += dt;
            for (int j = seq.nextStepIdx; j < seq.fxConf.steps.Count; j++)
            {
                if (j > seq.fxConf.steps.Count)
                    break;
                // Steps are read in list order and the scan stops at the first one still in the
                // future, so steps must be sorted by time; several due steps can fire in one
                // frame.
                if (seq.fxConf.steps[j].time > seq.currentTime)
                    break;
                seq.nextStepIdx = j + 1;
                PlayerHud.Instance.ShowInstantStep(seq.unit, seq.fxConf.steps[j], seq.offset, seq.scale);
            }
            running[i] = seq;
        }
    }
}
