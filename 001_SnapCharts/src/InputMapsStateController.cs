/*
 * Combines per-requester votes for each input map: a map is on only when every requester allows
 * it. Each change pushes the map to Rewired in the layout matching the steer type and turns it off
 * in the other layout. It also records bitmasks, so that CheckAndResetChanged can report whether
 * the enabled set moved since the last poll.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rewired;

class InputMapsStateController
{
	/// <summary>
	/// Enum values serve directly as array indexes and bit positions, so they must run from 0 to
	/// count-1. Each map also needs a mapIndexToName entry, or UpdateMapState throws
	/// KeyNotFoundException.
	/// </summary>
	private static readonly int s_requesterCount = Enum.GetValues(typeof(MapsStateRequester)).Length;
	private static readonly int s_mapsCount = Enum.GetValues(typeof(InputMap)).Length;

	private static readonly Dictionary<int, string> mapIndexToName = new Dictionary<int, string>()
	{
		{ (int) InputMap.Plane, "Default" },
		{ (int) InputMap.ChatAndPlane, "Chat And Plane" },
		{ (int) InputMap.Menu, "Menu" },
		{ (int) InputMap.Chilling, "Chilling" },
		{ (int) InputMap.ChillingAndPlane, "Chill And Plane" }
	};

	private readonly Player.ControllerHelper.MapHelper rewired = ReInput.players.GetPlayer(0).controllers.maps;
	private readonly bool[][] mapIndexToRequesterStates = new bool[s_mapsCount][]; // Think of this as a table. Rows = maps. Columns = requesters, e.g is this requester enabling this map?

	/// <summary>
	/// One bit per map, so a uint holds at most 32 maps.
	/// </summary>
	private uint lastEnabledMapsAbsolute = 0;
	private uint currEnabledMapsAbsolute = 0;
	private uint lastEnabledMapsRealative = 0;
	private uint currEnabledMapsRealative = 0;

	/// <summary>
	/// Every requester starts by allowing every map, so a map stays enabled until some requester
	/// votes against it.
	/// </summary>
	public InputMapsStateController()
	{
		for (int i = 0; i < s_mapsCount; i++)
		{
			mapIndexToRequesterStates[i] = new bool[s_requesterCount];
			for (int j = 0; j < s_requesterCount; j++)
			{
				mapIndexToRequesterStates[i][j] = true;
			}
		}
	}

	/// <summary>
	/// Will combine the request from all requesters when updating the state of Rewired.
	/// </summary>
	public void SetEnabled(bool isEnabled, InputMap map, MapsStateRequester requester, SteerType steerMode)
	{
		mapIndexToRequesterStates[(int) map][(int) requester] = isEnabled;
		UpdateMapState(map, steerMode);
	}

	public void SetAllEnabled(bool isEnabled, MapsStateRequester requester, SteerType controlMode)
	{
		for (int mapIndex = 0; mapIndex < s_mapsCount; mapIndex++)
		{
			SetEnabled(isEnabled, (InputMap) mapIndex, requester, controlMode);
		}
	}

	public StringBuilder DescribeMapState()
	{
		var sb = new StringBuilder();
		for (int mapIndex = 0; mapIndex < s_mapsCount; mapIndex++)
		{
			bool isEnabled = IsMapEnabled((InputMap) mapIndex);
			sb.Append(isEnabled ? "I " : "X ");
			sb.Append((InputMap) mapIndex);
			if (!isEnabled) sb.Append(": ");
			for (int reqIndex = 0; reqIndex < s_requesterCount; reqIndex++)
			{
				if (!mapIndexToRequesterStates[mapIndex][reqIndex])
				{
					sb.Append((MapsStateRequester) reqIndex);
				}
			}
			sb.AppendLine();
		}
		return sb;
	}

	private void UpdateMapState(InputMap map, SteerType steerMode)
	{
		bool active = IsMapEnabled(map);

		// For example, with Plane active and steer type Absolute, the Rewired map named "Default"
		// is enabled in the Absolute layout and disabled in the Default layout.
		uint mapBit = 1U << (int) map;
		bool absolute = active && steerMode == SteerType.Absolute;
		bool relative = active && steerMode == SteerType.Relative;

		rewired.SetMapsEnabled(absolute, mapIndexToName[(int) map], "Absolute");
		rewired.SetMapsEnabled(relative, mapIndexToName[(int) map], "Default");

		if (absolute)
			currEnabledMapsAbsolute |= mapBit;
		else
			currEnabledMapsAbsolute &= ~mapBit;

		if (relative)
			currEnabledMapsRealative |= mapBit;
		else
			currEnabledMapsRealative &= ~mapBit;
	}

	/// <summary>
	/// Compares the current bitmasks with the last snapshot, then takes a new snapshot, so the same
	/// change is reported once.
	/// </summary>
	public bool CheckAndResetChanged()
	{
		bool changed = lastEnabledMapsRealative != currEnabledMapsRealative || lastEnabledMapsAbsolute != currEnabledMapsAbsolute;

		lastEnabledMapsAbsolute = currEnabledMapsAbsolute;
		lastEnabledMapsRealative = currEnabledMapsRealative;

		return changed;
	}

	/// <summary>
	/// A logical AND over all requesters: any single false blocks the map.
	/// </summary>
	private bool IsMapEnabled(InputMap map)
	{
		bool[] requesters = mapIndexToRequesterStates[(int) map];
		for (int reqIndex = 0; reqIndex < s_requesterCount; reqIndex++)
		{
			if (!requesters[reqIndex])
			{
				return false;
			}
		}
		return true;
	}
}
