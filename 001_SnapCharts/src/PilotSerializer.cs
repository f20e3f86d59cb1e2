/*
 * Serializes a pilot as account id, level, xp, a counted list of skill loadout dictionaries, the
 * selected loadout index and the portrait. Read must consume the fields in exactly this order.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;

public class PilotSerializer : ICopperSerializer<Pilot> {

    PortraitSerializer portraitSerializer = new PortraitSerializer();
    DictionaryStringIntSerializer skillsSerializer = new DictionaryStringIntSerializer();
    GeneralIDSerializer genIdSerializer = new GeneralIDSerializer();

    #region ICopperSerializer<Pilot> Members

	public void Write(NetBuffer buf, ref Pilot p) {
        GeneralID tmpId = p.AccountId;
        genIdSerializer.Write(buf, ref tmpId);
        buf.Write(p.level);
		buf.Write(p.xp);
        buf.Write(p.skillLoadouts.Count);
        for (int i = 0; i < p.skillLoadouts.Count; ++i) {
            var dic = p.skillLoadouts[i];
            skillsSerializer.Write(buf, ref dic);
        }
        buf.Write(p.skillLoadoutIndex);
        portraitSerializer.Write(buf, ref p.portrait);
	}

	public void Read(NetBuffer buf, out Pilot pilot) {
        GeneralID accountId;
        genIdSerializer.Read(buf, out accountId);
        pilot = new Pilot(accountId, false, true);
        pilot.setLevelWithoutPersisting(buf.ReadInt32());
		pilot.setXpWithoutPersisting(buf.ReadInt32());
        // skillLoadouts is replaced with a fresh list before it is filled, so nothing the
        // constructor put there survives.
        pilot.skillLoadouts = new List<Dictionary<string,int>>();
        int skillLoadoutsCount = buf.ReadInt32();
        for (int i = 0; i < skillLoadoutsCount; ++i) {
            Dictionary<string,int> skillLoadout;
            skillsSerializer.Read(buf, out skillLoadout);
            pilot.skillLoadouts.Add(skillLoadout);
        }
        pilot.skillLoadoutIndex = buf.ReadInt32();
        // UpdateAfterUnpacking runs once the loadouts and their index are set, and before the
        // portrait is read.
        pilot.UpdateAfterUnpacking();
        portraitSerializer.Read(buf, out pilot.portrait);
	}

	public int GetSize(ref Pilot p) {
        // A fixed 28 bytes are added, then the portrait and each loadout's size; e.g. two 10-byte
        // loadouts and a 13-byte portrait give 28 + 13 + 20 = 61.
        var sz = 8 + 4 + 4 + 4 + 4 + 4 // level + accountId + ints + skill loadouts count + skill loadout index
            + portraitSerializer.GetSize(ref p.portrait);
        for (int i = 0; i < p.skillLoadouts.Count; ++i) {
            Dictionary<string,int> dic = p.skillLoadouts[i];
            sz += skillsSerializer.GetSize(ref dic);
        }
        return sz;
	}

	#endregion
}
