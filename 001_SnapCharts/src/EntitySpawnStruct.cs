/*
 * Plain value struct of spawn data: time, prefab and template ids, parent and team, the authority
 * peer, an art replacement, and buffered options and field updates.
 */
using Copper;
using Lidgren.Network;

public struct EntitySpawnStruct
{
    public float spawnTime;
    public int prefabId;
    public int shortId;
    public short templateHash;
    public short familyRootTemplateHash;
    public int parentShortId;
    public int teamIndex;
    public PeerId playerAuthority;
    public short artReplacement;
    public NetBuffer entOptions;
    public FieldUpdate fields;
}
