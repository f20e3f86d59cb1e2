/*
 * Tracks open trading stalls by vendor and creates or removes the stall entities through
 * GameServer. OpenStallBy checks the vendor's record, the plane's distance and overlap before
 * spawning from the TradingStall template. CloseStallOwnedBy drops the entry and flags the stall
 * for killing.
 */
using System.Collections.Generic;
using Copper;
using Lidgren.Network;
using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// Server side of the trading stalls. Each vendor owns at most one stall; a stall opens only
/// within the stall radius of the vendor's plane and only where it does not overlap another stall.
/// </summary>
public class TradeServer
{
	const string STALL_TEMPLATE = "TradingStall";

	GameServer gameServer;
	/// <summary>
	/// One entry per vendor; the key check in OpenStallBy keeps it that way.
	/// </summary>
	Dictionary<PeerId, TradingStall> stalls = new Dictionary<PeerId, TradingStall>();

	public TradeServer( GameServer _gameServer )
	{
		gameServer = _gameServer;
	}

	public bool OpenStallBy( PeerId vendor, Vector2 position )
	{
		if( stalls.ContainsKey( vendor ) ) {
			return false;
		}

		var record = gameServer.PlayerDir.GetPlayerRecord( vendor );
		var vendorUnit = record == null ? null : record.entity as UnitScript;
		if( vendorUnit == null ) {
			return false;
		}

		var trading = SBConfig.Instance.trading;
		// Squared distances are compared with the config's squared radius, which avoids a square
		// root.
		if( ( (Vector2)vendorUnit.transform.position - position ).sqrMagnitude > trading.sqStallRadius ) {
			return false;
		}
		foreach( var stall in stalls.Values ) {
			// Two stalls closer than one diameter overlap, so any such stall blocks the new one.
			if( ( (Vector2)stall.transform.position - position ).sqrMagnitude < trading.sqStallDiameter ) {
				return false;
			}
		}

		NetBuffer options = NetBufferCopperSerializer.Pool.Get( 16 );
		options.Write( TradingStall.CreateSpecString( vendorUnit ) );
		// A null result counts as failure and leaves the map unchanged.
		var stallObject = gameServer.EntHand.CreateEntity( STALL_TEMPLATE, position, 0, 0, gameServer.LocalPeer.Id, Team.playerTeam, EntityHandler.NO_UNIT_REF, null, options );
		if( stallObject == null ) {
			return false;
		}

		Jot.Msg( "trade", "stall opened by", vendor, "at", position );
		stalls[vendor] = stallObject.GetComponent<TradingStall>();
		return true;
	}

	public void CloseStallOwnedBy( PeerId vendor )
	{
		TradingStall stall;
		if( !stalls.TryGetValue( vendor, out stall ) ) {
			return;
		}

		// The entry is removed first, so a later OpenStallBy by this vendor is allowed even when
		// the stall object is already gone.
		stalls.Remove( vendor );
		if( stall != null ) {
			gameServer.flagUnitForKilling( stall, new KillInfo( KillReason.OutOfView ) );
		}
		Jot.Msg( "trade", "stall closed for", vendor );
	}
}
