using UnityEngine;

/// <summary>
/// Client side of the trading stalls: notices the stall that belongs to the local player and asks
/// the server to close it once the player's plane has left the stall's zone.
/// </summary>
public class TradeClient
{
	GameClient gameClient;
	TradingStall ownStall;

	public TradeClient( GameClient _gameClient )
	{
		gameClient = _gameClient;
		gameClient.EntHand.NonUnitSpawned += OnEntitySpawned;
		gameClient.EntHand.NonUnitDespawned += OnEntityDespawned;
	}

	void OnEntitySpawned( Entity entity )
	{
		var stall = entity as TradingStall;
		if( stall != null && UnitScript.localPlayerUnitScript != null && stall.FindVendor() == UnitScript.localPlayerUnitScript ) {
			ownStall = stall;
		}
	}

	void OnEntityDespawned( Entity entity )
	{
		if( entity == ownStall ) {
			ownStall = null;
		}
	}

	public void Update()
	{
		if( ownStall == null ) {
			return;
		}

		var vendor = UnitScript.localPlayerUnitScript;
		if( vendor == null || ( (Vector2)( vendor.transform.position - ownStall.transform.position ) ).sqrMagnitude > SBConfig.Instance.trading.sqStallRadius ) {
			gameClient.LocalPeer.SendToServer( ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_RequestCloseStall() );
			ownStall = null;
		}
	}
}
