/*
 * Configures and runs a trading stall entity tied to one vendor unit by its shortId. TradingConfig
 * loads the stall radius from a config document and derives its squared radius and diameter. The
 * vendor id arrives through the entity options as text and is parsed in ApplyEntOptions; that text
 * is the form CreateSpecString produces. FindVendor then resolves the id through the entity
 * handler for the client title and the trigger check. Awake sizes the circle collider from the
 * shared config radius.
 */
using UnityEngine;
using VeldeNia.Common;
using DarkConfig;

public class TradingConfig
{
    public float stallRadius = 5f;

    [ConfigIgnore]
    public float sqStallRadius = 25f;
    [ConfigIgnore]
    public float sqStallDiameter = 100f;

    /// <summary>
    /// Fills the instance from doc, creating one if none is passed, then recomputes the ignored
    /// squared fields so they match the loaded radius; a stallRadius of 5 gives 25 and 100.
    /// </summary>
    public static TradingConfig FromDoc(TradingConfig instance, DocNode doc)
    {
        if (instance == null) instance = new TradingConfig();

        ConfigReifier.SetFieldsOnObject(ref instance, doc);

        instance.sqStallRadius = instance.stallRadius * instance.stallRadius;
        instance.sqStallDiameter = 4f * instance.sqStallRadius;

        return instance;
    }
}

class TradingStall : Entity
{
    int vendorShortId;

    CircleCollider2D stallZone;

    public TradingStall()
        :base()
    {
    }

    public UnitScript FindVendor()
    {
        return gameBase.EntHand._lookupUnitNoRequest(vendorShortId) as UnitScript;
    }

    public static string CreateSpecString(UnitScript vendor)
    {
        return vendor.shortId.ToString();
    }

    // EntityExternalApi

    public override void ApplyEntOptions()
    {
        if (_entOptions == null)
        {
            Jot.Error("Null entOptions in TradingStall");
            return;
        }

        var str = _entOptions.ReadString();
        // On a parse failure vendorShortId is left at 0, and the lookup below still runs with it.
        if (!int.TryParse(str, out vendorShortId))
        {
            Jot.Error("stall expected valid vendor shortId, got unknown", str);
        }

        // A vendor missing from the lookup is reported instead of being dereferenced.
        var vendor = FindVendor();
        if (vendor == null)
        {
            Jot.Error("stall vendor not found", str);
            return;
        }
        Jot.Out("spawned stall for", vendor.name);
    }

    protected override void Init(EntityParams initParams)
    {
        base.Init(initParams);

        if (initParams.Flags.Is(EntityFlags.IsClient))
        {
            SetupArtObject("StorageCarrierPrefab", "Planes");

            var title = artObject.FindDescendant("DestinationText");
            if (title != null)
            {
                var textMesh = title.GetComponent<TextMesh>();
                var vendor = FindVendor();
                // Fills the localized title format with the vendor's label, or with an empty
                // string when the vendor cannot be found.
                textMesh.text = string.Format(TextMachine.GetUI("trade_stall_title", false), vendor != null ? vendor.GetLabelText() : string.Empty);
            }
        }
    }

    protected override void OnDespawned()
    {
        base.OnDespawned();   
        DespawnCompositeArt();
    }

    protected override void Awake()
    {
        stallZone = GetComponent<CircleCollider2D>();
        // The trigger radius comes from the shared config and is set before base.Awake runs.
        stallZone.radius = SBConfig.Instance.trading.stallRadius;

        base.Awake();
    }

    void OnTriggerEnter2D(Collider2D playerCollider)
    {
        var otherUnit = GetUnitScriptFromCollider(playerCollider);
        var validPlayer = otherUnit != null
            && otherUnit.shortId != vendorShortId
            && otherUnit.isLocalPlayerPlane;

        if(validPlayer)
        {
        }
    }
}
