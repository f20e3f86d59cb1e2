/*
 * Thin static wrappers that forward sound requests to MasterAudio with the same arguments and
 * defaults, so callers reach the audio library through one class. GetSampleLength is the only
 * member with its own logic: it reads the clip length from a group's first source.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

public static class Audio
{
	/// <summary>
	/// Passes MasterAudio's PlaySoundResult back to the caller; the AndForget variants below return
	/// nothing or only a bool.
	/// </summary>
	public static PlaySoundResult PlaySound3DAtTransform(string sType, Transform sourceTrans, float volumePercentage = 1f,
		float? pitch = null, float delaySoundTime = 0.0f, string variationName = null, bool isChaining = false,
		bool isSingleSubscribedPlay = false)
	{
		return MasterAudio.PlaySound3DAtTransform(sType, sourceTrans, volumePercentage, pitch, delaySoundTime,
			variationName, isChaining, isSingleSubscribedPlay);
	}

	public static PlaySoundResult PlaySound3DAtVector3(string sType, Vector3 sourcePosition,
		float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
	{
		return MasterAudio.PlaySound3DAtVector3(sType, sourcePosition, volumePercentage, pitch, delaySoundTime,
			variationName);
	}

	public static void PlaySound3DAtVector3AndForget(string sType, Vector3 sourcePosition,
		float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
	{
		MasterAudio.PlaySound3DAtVector3AndForget(sType, sourcePosition, volumePercentage, pitch, delaySoundTime,
			variationName);
	}

	public static bool PlaySoundAndForget(string sType, float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
	{
		return MasterAudio.PlaySoundAndForget(sType, volumePercentage, pitch, delaySoundTime, variationName);
	}

	/// <summary>
	/// Gives the clip length in seconds of the group's first source only, so other variations of
	/// different lengths are not considered.
	/// </summary>
	public static float GetSampleLength(string sType)
	{
		try
		{
			var groupInfo = MasterAudio.GetGroupInfo(sType);
			float length = groupInfo.Sources[0].Source.clip.length;
			return length;
		}
		catch (System.Exception e)
		{
			Debug.LogException(e);
		}
		return 0.0f;
	}

	public static void PlaySound3DFollowTransformAndForget(string sType, Transform sourceTrans,
		float volumePercentage = 1f, float? pitch = null, float delaySoundTime = 0f, string variationName = null)
	{
		MasterAudio.PlaySound3DFollowTransformAndForget(sType, sourceTrans, volumePercentage, pitch, delaySoundTime,
			variationName);
	}
}
