/*
 * Stands in for a real payment provider: country and currency are fixed to "us" and "usd", and
 * each of the four transaction steps faults about one call in ten, since UnityEngine.Random.value
 * lies in [0,1]. The server step also faults unless the account's player is an admin. Otherwise it
 * attaches small JSON payloads to the transaction, one meant for the client and one for the
 * server.
 */
using System;
using LitJson;
using UnityEngine;
using Allera;

public class PaymentPluginDummy : IPaymentPlugin
{
	public PaymentPluginDummy( )
	{
	}

	public UTask<String> RequestCountryCode( GeneralID player_id )
	{
		return UTask<String>.CreateCompletedT( "us" );
	}

	public UTask<String> RequestCurrencyCode( GeneralID player_id )
	{
		return UTask<String>.CreateCompletedT( "usd" );
	}

	public UTask RequestOnServer( Transaction transaction )
	{

		// simulate random error result
		//
		if(UnityEngine.Random.value < 0.1f) {
			return UTask.CreateFaulted( new Exception( "Random test error RequestOnServer" ) );
		}


		// check if an admin
		var playerRecord = GameServer.Instance.PlayerDir.GetPlayerRecordByAccountId( transaction.account_id );
		// The admin check uses the player's peer id, which is found through the account id stored
		// on the transaction.
		var isAdmin = GameServer.Instance.IsPlayerAdmin( playerRecord.peerId );
		if( !isAdmin ) {
			return UTask.CreateFaulted( new PaymentException( "Dummy plugin only works for admins" ) );
		}

		// some server side data for client
		transaction.serverPayloadForClient = JsonMapper.ToObject( "{\"info\": \"server data for client\"}" );

		// some server side data for server
		transaction.serverPayloadForServer = JsonMapper.ToObject( "{\"info\": \"server data for server\"}" );

		// At this point the transaction carries both payloads, ready for the later client and
		// finish steps.
		return UTask.CreateCompleted();

	}

	public UTask<JsonData> RequestOnClient( string transaction_id, GeneralID accountId, string current_package_id, JsonData serverPayloadForClient )
	{

		// simulate random error client
		//
		if(UnityEngine.Random.value < 0.1f) {
			return UTask<JsonData>.CreateFaultedT( new Exception( "Random test error RequestOnClient" ) );
		}


		// some mock client data
		JsonData clientPayload = JsonMapper.ToObject( "{\"info\": \"client data\"}" );
		return UTask<JsonData>.CreateCompletedT( clientPayload );

	}

	public UTask Finish( Transaction transaction )
	{

		// simulate random error result
		//
		if(UnityEngine.Random.value < 0.1f) {
			return UTask<JsonData>.CreateFaultedT( new Exception( "Random test error Finish" ) );
		}


		return UTask.CreateCompleted();
	}

	public UTask Cancel( Transaction transaction )
	{

		// simulate random error client
		//
		if(UnityEngine.Random.value < 0.1f) {
			return UTask<JsonData>.CreateFaultedT( new Exception( "Random test error Cancel" ) );
		}
		

		return UTask.CreateCompleted();
	}

}
