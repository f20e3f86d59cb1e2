/*
 * Fades the scene's lights, fog, ambient colour and cloud particle colours between two territory
 * configurations as the local player moves. Each frame Update moves blendAmount towards 1 and
 * lerps every value from the past terrain's config to the current one. It then asks which
 * territory is under the player and passes that to StartChanging. StartChanging moves current into
 * past and restarts the blend at 0, but only after the previous blend has finished; the exception
 * is an instant switch from no terrain straight after a camera jump. Start must run first, to load
 * the config and find the three lights.
 */
using DarkConfig;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// It will control how lighting and fog changes, based on regional areas of the map.
/// </summary>
public class SceneLightManager : MonoBehaviour
{
    /// <summary>
    /// Start finds these by child name and overwrites any inspector value. Update does nothing
    /// while any of the three is null.
    /// </summary>
    public Light KeyLight;
    public Light BackRightLight;
    public Light BackLeftLight;

    public GlobalFog GlobalFogScript;

    /// <summary>
    /// Keys into the territory tile config: currentTerrain is the blend target and pastTerrain is
    /// the blend source.
    /// </summary>
    public string currentTerrain;
    public string pastTerrain;

    /// <summary>
    /// Seconds for a full fade. A blendAmount of 0 shows only pastTerrain, and 1 shows only
    /// currentTerrain.
    /// </summary>
    public float timeToFade = 1.0f;
    public float blendAmount = 1.0f;


    TerritoryTileConfigContainer territoryConfig;

    /// <summary>
    /// Scratch colours reused for both cloud gradients. Color is a value type, so the first
    /// gradient keeps its values when these are overwritten.
    /// </summary>
    private Color colorMin;
    private Color colorMax;

    void Start()
    {
        // Loads the territory config from the "territoryTiles" key; both lookups in Update depend
        // on it.
        Config.Apply("territoryTiles", ref territoryConfig);
        KeyLight = this.transform.FindDescendant("Key").GetComponent<Light>();
        BackRightLight = this.transform.FindDescendant("Back Right").GetComponent<Light>();
        BackLeftLight = this.transform.FindDescendant("Back Left").GetComponent<Light>();
    }

    void Update()
    {
        // Skips all lighting work when not rendering, when running headless autopilot, or when not
        // running as a client.
        if (!GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless) return;
        if (!GameClient.Instance.IsClient) return;
        if (BackLeftLight == null || BackRightLight == null || KeyLight == null) return;

        // Example: with timeToFade 2, a 0.5 s frame adds 0.25, so a fade from 0 takes four such
        // frames. The clamp then holds the value at exactly 1, which is the value StartChanging
        // checks for.
        blendAmount = Mathf.Clamp01(blendAmount + Time.deltaTime / timeToFade);

        // Both terrains are looked up every frame, even after the blend has finished, and every
        // value below reads .Value from these two configs.
        TerritoryTileConfig pastTerritotyTilecConfig = territoryConfig.Get(pastTerrain);
        TerritoryTileConfig currentTerritoryTileConfig = territoryConfig.Get(currentTerrain);


        #region Update KeyLight
        KeyLight.color = Color.Lerp(pastTerritotyTilecConfig.keyColor.Value,
                                    currentTerritoryTileConfig.keyColor.Value,
                                    blendAmount);

        KeyLight.intensity = Mathf.Lerp(pastTerritotyTilecConfig.keyIntensity.Value,
                                        currentTerritoryTileConfig.keyIntensity.Value,
                                        blendAmount);

        // Rotations are blended as quaternions built from the configured Euler angles, not by
        // lerping the angles themselves.
        Quaternion rotationOne = Quaternion.Lerp(Quaternion.Euler(pastTerritotyTilecConfig.keyRotation.Value),
                                                 Quaternion.Euler(currentTerritoryTileConfig.keyRotation.Value),
                                                 blendAmount);
        KeyLight.transform.rotation = rotationOne;
        #endregion
        #region Update BackRightLight
        BackRightLight.color = Color.Lerp(pastTerritotyTilecConfig.backRightColor.Value,
                                          currentTerritoryTileConfig.backRightColor.Value,
                                          blendAmount);

        BackRightLight.intensity = Mathf.Lerp(pastTerritotyTilecConfig.backRightIntensity.Value,
                                          currentTerritoryTileConfig.backRightIntensity.Value,
                                          blendAmount);

        Quaternion rotationTwo = Quaternion.Lerp(Quaternion.Euler(pastTerritotyTilecConfig.backRightRotation.Value),
                                                 Quaternion.Euler(currentTerritoryTileConfig.backRightRotation.Value),
                                                 blendAmount);
        BackRightLight.transform.rotation = rotationTwo;
        #endregion
        #region Update BackLeftLight
        BackLeftLight.color = Color.Lerp(pastTerritotyTilecConfig.backLeftColor.Value,
                                         currentTerritoryTileConfig.backLeftColor.Value,
                                         blendAmount);

        BackLeftLight.intensity = Mathf.Lerp(pastTerritotyTilecConfig.backLeftIntensity.Value,
                                          currentTerritoryTileConfig.backLeftIntensity.Value,
                                          blendAmount);

        Quaternion rotationThree = Quaternion.Lerp(Quaternion.Euler(pastTerritotyTilecConfig.backLeftRotation.Value),
                                                   Quaternion.Euler(currentTerritoryTileConfig.backLeftRotation.Value),
                                                   blendAmount);
        BackLeftLight.transform.rotation = rotationThree;
        #endregion
        #region Update the Render Settings
        RenderSettings.fogColor = Color.Lerp(pastTerritotyTilecConfig.fogColor.Value,
                                               currentTerritoryTileConfig.fogColor.Value,
                                               blendAmount);

        GlobalFogScript.height = Mathf.Lerp(pastTerritotyTilecConfig.fogTop.Value,
                                            currentTerritoryTileConfig.fogTop.Value,
                                            blendAmount);

        GlobalFogScript.heightBottom = Mathf.Lerp(pastTerritotyTilecConfig.fogBottom.Value,
                                                  currentTerritoryTileConfig.fogBottom.Value,
                                                  blendAmount);

        GlobalFogScript.expAmount = Mathf.Lerp(pastTerritotyTilecConfig.fogExp.Value,
                                               currentTerritoryTileConfig.fogExp.Value,
                                               blendAmount);

        GlobalFogScript.noiseScale = Mathf.Lerp(pastTerritotyTilecConfig.fogNoiseScale.Value,
                                                currentTerritoryTileConfig.fogNoiseScale.Value,
                                                blendAmount);

        GlobalFogScript.noiseAmount = Mathf.Lerp(pastTerritotyTilecConfig.fogNoiseAmount.Value,
                                                 currentTerritoryTileConfig.fogNoiseAmount.Value,
                                                 blendAmount);

        RenderSettings.ambientLight = Color.Lerp(pastTerritotyTilecConfig.ambientColor.Value,
                                                 currentTerritoryTileConfig.ambientColor.Value,
                                                 blendAmount);

        #region Update Cloud Colors
        // Each cloud layer's start colour is a min/max pair. Both ends are blended separately and
        // wrapped in a new gradient, which is passed to AirPlacement.
        colorMin = Color.Lerp(pastTerritotyTilecConfig.cloudStartColor.Value.colorMin,
                              currentTerritoryTileConfig.cloudStartColor.Value.colorMin,
                              blendAmount);
        colorMax = Color.Lerp(pastTerritotyTilecConfig.cloudStartColor.Value.colorMax,
                              currentTerritoryTileConfig.cloudStartColor.Value.colorMax,
                              blendAmount);

        ParticleSystem.MinMaxGradient higherCloudStartColor = new ParticleSystem.MinMaxGradient(colorMin, colorMax);

        colorMin = Color.Lerp(pastTerritotyTilecConfig.lowerCloudStartColor.Value.colorMin,
                              currentTerritoryTileConfig.lowerCloudStartColor.Value.colorMin,
                              blendAmount);
        colorMax = Color.Lerp(pastTerritotyTilecConfig.lowerCloudStartColor.Value.colorMax,
                              currentTerritoryTileConfig.lowerCloudStartColor.Value.colorMax,
                              blendAmount);
        ParticleSystem.MinMaxGradient lowerCloudStartColor = new ParticleSystem.MinMaxGradient(colorMin, colorMax);
        AirPlacement.Instance.ChangeEmittedParticleColors(higherCloudStartColor, lowerCloudStartColor);
        #endregion
        // This runs after the blend, so a terrain change found here first shows next frame. By
        // then blendAmount has already risen by deltaTime / timeToFade above 0.
        CheckWherePlayerIs();
        #endregion
    }

    /// <summary>
    /// Poses the request to the controller to change the lighting to a new portion.
    /// </summary>
    /// <param name="newTerrain">New terrain.</param>
    public void StartChanging(string newTerrain)
    {
        // Repeated requests for the same terrain are ignored, so the call made every frame does
        // not restart the fade.
        if (newTerrain == currentTerrain) return;

        // Instant switch: entering a terrain from none right after a camera jump sets the blend to
        // 1, so the empty past terrain never shows in the lerps.
        if (string.IsNullOrEmpty(currentTerrain) && !string.IsNullOrEmpty(newTerrain) && GameClient.Instance.DidCameraJustChangePosition)
        {
            Jot.Out("Insta switching", newTerrain, "from", currentTerrain, GameClient.Instance.DidCameraJustChangePosition);
            blendAmount = 1.0f;
            pastTerrain = currentTerrain;
            currentTerrain = newTerrain;
        }
        else if (blendAmount != 1.0f)
        {
            // A new terrain found mid-fade is dropped. CheckWherePlayerIs asks again every frame,
            // so the request comes back once the fade completes.
            return;
        }
        else
        {
            Jot.Out("Switching", newTerrain, "from", currentTerrain, GameClient.Instance.DidCameraJustChangePosition);
            // The fully reached old target becomes the source, so the new fade starts from exactly
            // what is on screen.
            pastTerrain = currentTerrain;
            currentTerrain = newTerrain;
            blendAmount = 0;
        }
    }

    /// <summary>
    /// As the client can tell you where the player is,
    /// it is on the client that we will need to retrieve the Territory identifiers (strings).
    /// </summary>
    void CheckWherePlayerIs()
    {
        // Called every frame; StartChanging filters out repeats and requests made mid-fade.
        string territoryTileAtPlayer = LUTManager.GetTerritoryNameUnderPlayer();

        StartChanging(territoryTileAtPlayer);
    }
}
