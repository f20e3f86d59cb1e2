/*
 * Extension helpers for MasterAudio's PlaySoundResult. Each one treats a null result or a null
 * ActingVariation as nothing to do: it makes the player's sounds 2D and reports whether a sound is
 * playing or looping.
 */
using DarkTonic.MasterAudio;

internal static class SFXExtensions
{
    public static void Force2DIfPlayer(this PlaySoundResult sfx, bool isPlayer)
    {
        if (sfx != null && sfx.ActingVariation != null)
        {
            sfx.ActingVariation.VarAudio.spatialBlend = isPlayer ? 0 : 1;
        }
    }

    public static bool IsPlaying(this PlaySoundResult sfx)
    {
        return sfx != null && sfx.SoundPlayed && sfx.ActingVariation != null && sfx.ActingVariation.IsPlaying;
    }

    public static bool IsLooping(this PlaySoundResult sfx)
    {
        return sfx != null && sfx.ActingVariation != null && sfx.ActingVariation.AudioLoops;
    }
}
