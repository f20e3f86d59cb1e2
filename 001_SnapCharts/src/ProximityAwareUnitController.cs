/// <summary>
/// A UnitController that leverages a ProximitySensor to give it
/// easier access to nearby units. In the many types of AI that need
/// proximity sensors, this should be the common base.
/// </summary>
public abstract class ProximityAwareUnitController : UnitController
{
    protected ProximitySensor proximity;

    public override void InitWithUnitConfig(EntityParams initParams, UnitConfig unitConfig)
    {
        base.InitWithUnitConfig(initParams, unitConfig);
        proximity.UnitScript = unitScript;
    }

    /// <summary>
    /// Deliberately a no-op for proximity-aware controllers.
    /// </summary>
    public override void SendUnitMessage(string message, float radiusLimit = 0.0f)
    {
    }

    protected override void Awake()
    {
        base.Awake();
        proximity = new ProximitySensor(transform);
    }

    protected override void OnSpawned()
    {
        base.OnSpawned();
        // Cleared on spawn and on disable so a pooled or respawned unit never reuses neighbours
        // from its previous life.
        proximity.Clear();
    }

    protected void OnDisable()
    {
        proximity.Clear();
    }

    public override void LocalUpdate(float elapsed)
    {
        // Only the authoritative copy expires its cache; other copies keep whatever lists they
        // built until cleared.
        if (unitScript != null && unitScript.isAuthoritative())
        {
            proximity.AuthoritiveUpdate(elapsed);
        }
        base.LocalUpdate(elapsed);
    }
}
