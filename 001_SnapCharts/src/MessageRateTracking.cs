/*
 * Checks how often each peer sends each registered message against per-message rate bounds. Track
 * records message times for peers already known, and Update adds newly listed peers from a pool;
 * once a peer has been known for 10 s, Update evaluates every rule, at most once per message every
 * 3 s, and reports failures through OnRuleFailed. Rates come from Rate, which averages message
 * gaps over windows longer than 3 s. UnregisterPeer resets a peer and returns its record to the
 * pool.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;


public class MessageRateTracking : StatsTracker.IStatsTrackerSource {
    public delegate void OnRuleFailedCallback(GeneralID accountId, string reason);

    /// <summary>
    /// While this is null, failed rules are neither logged nor reported.
    /// </summary>
    public OnRuleFailedCallback OnRuleFailed;

    Dictionary<string, Rule> rulesMap = new Dictionary<string, Rule>();
    Dictionary<Copper.PeerId, PeerMessages> peerIdMessagesMap = new Dictionary<Copper.PeerId, PeerMessages>();
    ObjectPool<PeerMessages> peerMessagesPool = new VeldeNia.Common.ObjectPool<PeerMessages>(() => { return new PeerMessages(); });

    /// <summary>
    /// A later registration for the same message replaces the earlier rule.
    /// </summary>
    public void RegisterRule(string msg, float minPerSec, float maxPerSec, bool activePlaneOnly, bool ignoreZero) {
        rulesMap[msg] = new Rule {
            minPerSec = minPerSec,
            maxPerSec = maxPerSec,
            activePlaneOnly = activePlaneOnly,
            ignoreZero = ignoreZero
        };
    }

    /// <summary>
    /// Messages from a peer that Update has not yet added are dropped, so nothing is counted before
    /// the peer's first Update.
    /// </summary>
    public void Track(Copper.PeerId peerId, string msg, float time) {
        using (AnomalyScript.Detector.Block("MessageRateTracking.Track")) {
            PeerMessages pm = null;
            if (peerIdMessagesMap.TryGetValue(peerId, out pm)) {
                pm.AddMessage(msg, time);
            }
        }
    }

    public void Update(float time, List<Copper.PeerId> peerIds) {
        using (AnomalyScript.Detector.Block("MessageRateTracking.Update")) {
            // A rule for a message is evaluated at most once per 3 s per peer, and no rule is
            // checked until 10 s after the peer was first listed.
            float markTimeout = 3.0f;
            float minUpdateDt = 10.0f;
            foreach (Copper.PeerId peerId in peerIds) {
                PeerMessages pm = null;
                if (!peerIdMessagesMap.TryGetValue(peerId, out pm)) {
                    // New peers come from the pool; their lastCheckTime starts the 10 s wait.
                    pm = peerMessagesPool.Get();
                    pm.lastCheckTime = time;
                    pm.peerId = peerId;
                    peerIdMessagesMap[peerId] = pm;
                }
                float dt = time - pm.lastCheckTime;
                // lastCheckTime is not moved forward in this method, so after the first 10 s every
                // Update gets past this test.
                if (dt < minUpdateDt) {
                    continue;
                }

                PlayerRecord pr = GameServer.Instance.PlayerDir.GetPlayerRecord(peerId);
                if (pr == null) {
                    continue;
                }
                // Rules marked activePlaneOnly pass when the player has no current plane record.
                bool hasActivePlane = pr.currentPlaneRecord != null;

                foreach(var r in rulesMap) {
                    string msg = r.Key;
                    Rule rule = r.Value;
                    // CheckAndMark stores the time whenever it returns true, so the 3 s spacing
                    // applies even when the rule passes.
                    if (pm.CheckAndMark(msg, time, markTimeout)) {
                        // A message never tracked for this peer gives 0, which passes rules with
                        // ignoreZero and fails rules whose minimum is above 0.
                        float rate = pm.CalcMessagesPerSec(msg);
                        if (!rule.Check(rate, hasActivePlane) && OnRuleFailed != null) {
                            string reason = string.Format("Invalid rate {0} for msg {1}. Rule {2}", rate, msg, rule);
                            Jot.Warn(reason);
                            OnRuleFailed(pr.accountId, reason);
                        }
                    }
                }
            }
        }
    }

    public void UnregisterPeer(Copper.PeerId peerId) {
        PeerMessages pm = null;
        if (peerIdMessagesMap.TryGetValue(peerId, out pm)) {
            // Clear keeps the message keys and their Rate objects, zeroing the rates, so a reused
            // record starts with empty counts.
            pm.Clear();
            peerMessagesPool.Put(pm);
            peerIdMessagesMap.Remove(peerId);
        }
    }

    public void StatsTracker_FillData(string prefix, Action<string, string, int> incFun) {
        incFun(prefix, "MessageRateTracking.rulesMap", rulesMap.Count);
        incFun(prefix, "MessageRateTracking.peerIdMessagesMap", peerIdMessagesMap.Count);
        incFun(prefix, "MessageRateTracking.peerMessagesPool", peerMessagesPool.CountUnused);
    }

    class PeerMessages {
        public Copper.PeerId peerId;
        public float lastCheckTime;
        public Dictionary<string, Rate> messageTimesMap = new Dictionary<string, Rate>();
        public Dictionary<string, float> messageLastCheckTimeMap = new Dictionary<string, float>();
        public void AddMessage(string msg, float time) {
            Rate times = null;
            if (!messageTimesMap.TryGetValue(msg, out times)) {
                times = new Rate();
                messageTimesMap[msg] = times;
            }
            times.Add(time);
        }

        public float CalcMessagesPerSec(string msg) {
            Rate deltaTimes = null;
            if (messageTimesMap.TryGetValue(msg, out deltaTimes)) {
                return deltaTimes.Avg;
            }
            return 0;
        }

        /// <summary>
        /// Returns true and stores time the first time a message is checked or when more than
        /// timeout has passed since the last true; with timeout 3, checks at 0, 2 and 4 return
        /// true, false and true.
        /// </summary>
        public bool CheckAndMark(string msg, float time, float timeout) {
            float lastCheckTime = 0;
            if (messageLastCheckTimeMap.TryGetValue(msg, out lastCheckTime)) {
                if (time - lastCheckTime > timeout) {
                    messageLastCheckTimeMap[msg] = time;
                    return true;
                }
                return false;
            }
            messageLastCheckTimeMap[msg] = time;
            return true;
        }

        public void Clear() {
            peerId = Copper.PeerId.None;
            lastCheckTime = 0;
            messageLastCheckTimeMap.Clear();
            foreach (var kv in messageTimesMap) {
                kv.Value.Clear();
            }
        }

        public class Rate {
            const float AVG_TIMEOUT = 3.0f;
            float DeltaSum;
            int Count;
            float LastTime;
            float LastAvgRate;
            public void Clear() {
                DeltaSum = 0;
                Count = 0;
                LastTime = 0;
                LastAvgRate = 0;
            }

            /// <summary>
            /// Averages the gaps between messages over windows of more than 3 s. For example,
            /// messages 0.5 s apart give DeltaSum 3.5 after 8 messages (7 gaps), so the rate is
            /// 1/(3.5/7), 2 per second. Avg keeps that value until the next window closes, so it is 0
            /// until a first window completes.
            /// </summary>
            public void Add(float time) {
                if (Count == 0) {
                    DeltaSum = 0;
                } else {
                    DeltaSum += (time - LastTime);
                }
                ++Count;
                LastTime = time;
                // calc avg delta and reset
                if (DeltaSum > AVG_TIMEOUT && Count > 0) {
                    // Count - 1 is the number of gaps and is at least 1 here, because the first
                    // message leaves DeltaSum at 0; one message followed by another 10 s later
                    // gives a mean gap of 10 and a rate of 0.1.
                    float avgDt = DeltaSum / (Count - 1);
                    LastAvgRate = 1.0f / avgDt;
                    Count = 0;
                    DeltaSum = 0;
                    // With Count and LastTime reset, the gap between the last message of one
                    // window and the first of the next is not counted.
                    LastTime = 0;
                }
            }

            public float Avg {
                get { return LastAvgRate; }
            }
        }
    }

    struct Rule {
        public float minPerSec, maxPerSec;
        public bool activePlaneOnly, ignoreZero;

        /// <summary>
        /// Example: bounds 0.5 to 5 accept a rate of 2 and reject 6; a rate of 0 passes only with
        /// ignoreZero.
        /// </summary>
        public bool Check(float ratePerSec, bool hasActivePlane) {
            if (activePlaneOnly && !hasActivePlane) {
                return true;
            }
            if (ignoreZero && ratePerSec <= 0) {
                return true;
            }
            return minPerSec <= ratePerSec && ratePerSec <= maxPerSec;
        }
        public override string ToString() {
            return string.Format("[{0}; {1}]", minPerSec, maxPerSec);
        }
    }
}
