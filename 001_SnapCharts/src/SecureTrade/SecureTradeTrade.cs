/*
 * Holds one trade's state: its two parties, the combined offer, and a Version counter that
 * ChangeOffer raises. It also provides lookups from a player's short id to that player's party or
 * half of the offer.
 */
using Copper;
using Lidgren.Network;
using System;
using UnityEngine;

namespace SecureTrade
{
    public class Party
    {
        public int ShortId;
        public string Name;
        public PeerId PeerId;
        public int LastAcceptedVersion;
    }

    public class Trade
    {
        public OfferComplete Offer = new OfferComplete();
        public Party InitiatingParty;
        public Party TargetParty;
        /// <summary>
        /// Time.time when the trade was created by Request or last changed by ChangeOffer.
        /// </summary>
        public float LastChangeTime;
        public int Version;
        public bool AcceptedInitialRequest;

        public bool IsBetween(int shortId0, int shortId1)
        {
            // Ignores order: the result is the same for (A, B) and (B, A).
            return InitiatingParty != null && (InitiatingParty.ShortId == shortId0 || InitiatingParty.ShortId == shortId1)
                && TargetParty != null && (TargetParty.ShortId == shortId0 || TargetParty.ShortId == shortId1);
        }

        public Party GetPartyByShortId(int playerShortId)
        {
            if (InitiatingParty != null && InitiatingParty.ShortId == playerShortId) return InitiatingParty;
            if (TargetParty != null && TargetParty.ShortId == playerShortId) return TargetParty;
            return null;
        }

        public OfferPart GetOfferPartByShortId(int playerShortId)
        {
            Party party = GetPartyByShortId(playerShortId);
            if (party == null) return null;
            // The party is matched by reference to pick its half of the offer. If both parties had
            // the same id, the initiator's half would win.
            if (party == InitiatingParty) return Offer.Initiator;
            if (party == TargetParty) return Offer.Target;
            return null;
        }
    }
}
