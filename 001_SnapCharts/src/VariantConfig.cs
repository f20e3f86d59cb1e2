/*
 * Config for one visual variant, identified by id, whose decoration is built the first time it is
 * requested. FromDoc accepts missing and extra keys, and reifies the decoration from the same
 * document node as the variant itself.
 */
using DarkConfig;

public class VariantConfig : NetIdentifiedConfig
{
    [ConfigMandatory]
    public string id;

    [ConfigMandatory]
    public string prefab;

    public string artReplacement;
    public bool hideIfLocked;
    public string unlockItemId;

    public DecorationConfig decoration;
    private Decoration? _deco;

    public string mesh;
    public string texture;
    public float artScale = 1.0f;

    public override string humanReadableID
    {
        get { return this.id; }
        set { this.id = value; }
    }

    public Decoration GetDecoration(SBConfig sbc)
    {
        // The first result is cached, so later calls ignore the sbc argument.
        if (!this._deco.HasValue)
        {
            this._deco = DecorationConfig.DecorationFromConfig(this.decoration, sbc);
        }
        return this._deco.Value;
    }

    public static VariantConfig FromDoc(VariantConfig existing, DarkConfig.DocNode doc)
    {
        if (existing == null)
        {
            existing = new VariantConfig();
        }

        ConfigOptions options = ConfigOptions.AllowMissingExtraKeys | ConfigOptions.AllowMissingFields;
        ConfigReifier.SetFieldsOnObject(ref existing, doc, options);
        // decoration is read from the whole node, not from a sub-key, so its fields sit beside the
        // variant's own fields.
        ConfigReifier.Reify(ref existing.decoration, doc, options);

        return existing;
    }
}
