/*
 * Keeps a value clamped to 0–1 and copies it into an Image fill amount, refreshing only when it
 * moves at least 0.01 from the last shown value.
 */
using System;
using PathologicalGames;
using VeldeNia.Common;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using DarkConfig;
using JetBrains.Annotations;

[Serializable]
public class ProgressBarFilled
{
	public Image Foreground;
    
	private float m_value;
	/// <summary>
	/// Infinity makes the first assignment always refresh.
	/// </summary>
	private float m_lastSetValue = float.PositiveInfinity;
	public float Value
	{
		get
		{
			return this.m_value;
		}
		set
		{
			this.m_value = Mathf.Clamp01(value);
			if (Mathf.Abs(this.m_lastSetValue - this.m_value) >= 0.01f)
			{
				this.Refresh();
			}
		}
	}

	public void Refresh()
	{
		this.Foreground.fillAmount = this.m_value;
		this.m_lastSetValue = this.m_value;
	}

}
