/*
 * Runs the server side of buying a currency package in two rounds and keeps each open transaction
 * in a map keyed by a new GUID. Request picks the plugin named by the package, stores and tracks
 * the transaction, lets the plugin prepare it, then tells the client to pay. Process takes the
 * client's result, checks the account and asks the plugin to finish. Each terminal path through a
 * stored transaction removes it from the map and tracks a success, error or cancel event.
 */
using System;
using System.Collections.Generic;
using LitJson;
using Copper;
using VeldeNia.Common;

public class PaymentServer
{
	GameServer gameServer;
	Dictionary<string, IPaymentPlugin> pluginMap;
	Dictionary<string, Transaction> transactionMap;

	public PaymentServer( GameServer _gameServer, Dictionary<string, IPaymentPlugin> _pluginMap )
	{
		gameServer = _gameServer;
		pluginMap = _pluginMap;
		transactionMap = new Dictionary<string, Transaction>();
	}

	/// <summary>
	/// Adds a completion handler that reports to the peer and returns the same task. A fault sends
	/// the completed message flagged as an error, with the fault message. Success sends it with no
	/// error. sendOk and sendFault choose which of the two is sent.
	/// </summary>
	UTask PiggybackSendResultToClient( UTask task, PeerId peerId, string transactionId, bool sendOk, bool sendFault )
	{
		task.OnComplete += (UTask _) => {
			if(task.IsFaulted) {
				// on fault send the error to the client
				if(sendFault) {
					gameServer.LocalPeer.SendToPeer( peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRequestBuyCurrencyPackageCompleted( transactionId, true, task.Fault.Message ) );
				}
			} else {
				// report completion to client
				if(sendOk) {
					gameServer.LocalPeer.SendToPeer( peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRequestBuyCurrencyPackageCompleted( transactionId, false, null ) );
				}
			}
		};
		return task;
	}

	#region request

	public UTask<Transaction> Request( PlayerRecord player, StoreCurrencyPackage currency_package, string extra )
	{
		// check if valid plugin
		IPaymentPlugin plugin = null;
		// An unknown plugin faults before anything is stored or tracked, and no message goes to
		// the client.
		if( !pluginMap.TryGetValue( currency_package.payment, out plugin ) ) {
			Jot.Error( "Invalid payment plugin", currency_package.payment, "for user", player.accountId );
            return UTask<Transaction>.CreateFaultedT(new Exception("Invalid payment plugin"));
		}

		// make localized texts for popups
		var payment = currency_package.payment;
		var localized_package_description = TextMachine.FormatSafe( TextMachine.GetStore("payment_package_description"), currency_package.currency_val, TextMachine.GetStoreCurrencyName( currency_package.currency_id ) );
		string localized_package_title = null;
		// The price is formatted with two decimals, for example money 4.5 gives "$ 4.50".
		var localized_package_price = String.Format( "$ {0:0.00}", currency_package.money );

		// make transaction
		var t = new Transaction {
			current_package_id = currency_package.id,
			localized_package_description = localized_package_description,
			localized_package_title = localized_package_title,
			localized_package_price = localized_package_price,

			account_id = player.accountId,
			is_currency_booked = false,
			is_payment_finished = false,

			transaction_id = Guid.NewGuid().ToString(),
			payment = payment,
			peer_id = player.peerId,
			extra = extra,
		};

		// add to the map
		transactionMap[t.transaction_id] = t;

		// track "we are trying to do a purchase"
		{
			var item = t.transaction_id;
			// The attempt event passes the transaction id as the item and the package money as
			// both amounts, always in "usd".
			GameServer.scribing.TrackIapEvents( Magic.TRACKING_IAP_TYPE_ATTEMPT, t.transaction_id, currency_package.money, "usd", localized_package_description, currency_package.money, t.localized_package_price, localized_package_title, currency_package.id, null, item );
		}

		// Only faults are reported through this hook. On success the client instead receives the
		// request to pay, sent below.
		var task = new UTask<Transaction>();

		// basic error callback to client
		PiggybackSendResultToClient( task, player.peerId, t.transaction_id, false, true );

		// execute
		//
		//	1. Plugin - RequestOnServer
		//		instruct client to do it's thing
		//	
		plugin.RequestOnServer( t ).OnComplete += (UTask _1) => {
			if(_1.IsFaulted) {
				Jot.Error( "Payment", payment, "plugin request on server for user", player.accountId, "failed with error", _1.Fault );
				
				// track error
				TrackError( t, _1.Fault.Message );

				// clear map
				Cleanup( t );

				// task failed now
				task.CompleteFault( _1.Fault );

			} else {
				// The client payload travels as JSON text, or as null when the plugin set none.
				// The returned task completes before the pay request is sent.
				var json_serverPayloadForClient = t.serverPayloadForClient == null ? null : t.serverPayloadForClient.ToJson();

				// task succeeded now on server
				task.CompleteResult( t );

				// send request to complete to client
				gameServer.LocalPeer.SendToPeer( player.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientRequestBuyCurrencyPackage( t.transaction_id, payment, t.account_id, t.current_package_id, json_serverPayloadForClient ) );

			}
		};

		return task;
	}

	#endregion

	#region process

	/// <summary>
	/// Once the entry is removed, a later Process call with that id faults as an unknown
	/// transaction.
	/// </summary>
	void Cleanup( Transaction t )
	{
		Jot.Msg( "payment", "cleaning up transaction", t.transaction_id );
		transactionMap.Remove( t.transaction_id );
	}

	/// <summary>
	/// A non-empty clientError takes the failure path without calling the plugin. Otherwise the
	/// payload is handed to _Process. The lookup here only finds the peer to notify, so an unknown
	/// id faults without sending anything to the client.
	/// </summary>
	public UTask<Transaction> Process( string transactionId, GeneralID accountId, JsonData clientPayload, string clientError )
	{
		Transaction t = null;
		transactionMap.TryGetValue( transactionId, out t );

		// error from client
		//
		if( !string.IsNullOrEmpty(clientError) ) {

			Jot.Msg( "payment", "client error for transaction ", transactionId, ": ", clientError );
			
			var task = UTask<Transaction>.CreateFaultedT( new Exception( clientError ) );

			if(t != null) {
				// error callback to client on error
				PiggybackSendResultToClient( task, t.peer_id, transactionId, true, true );

				// track
				if(clientError == Magic.PAYMENT_ERROR_CANCEL) {
					TrackCancel( t, clientError );
				} else {
					TrackError( t, clientError );
				}

				// clear map
				Cleanup( t );
			}

			return task;

		}

        var result = _Process( transactionId, accountId, clientPayload );
        if(t != null) {
            // Unlike in Request, success is reported here as well, because this step ends the
            // purchase.
            PiggybackSendResultToClient( result, t.peer_id, transactionId, true, true );
        }
        return result;

	}

	UTask<Transaction> _Process( string transactionId, GeneralID account_id, JsonData clientPayload )
	{
		Transaction t = null;
		if( transactionMap.TryGetValue( transactionId, out t ) ) {

			// check account id
			if( t.account_id != account_id ) {
				Jot.Error( "Player id missmatch in transaction", transactionId, "players", account_id, t.account_id );

				// track
				TrackError( t, "Player id missmatch in transaction" );
				
				// clear map
				Cleanup( t );

				return UTask<Transaction>.CreateFaultedT( new PaymentException( string.Format( "Invalid transaction {0} in Process", transactionId ) ) );
			}

			// assign
			t.clientPayload = clientPayload;

			// process
			return _Process( t );

		} else {
			return UTask<Transaction>.CreateFaultedT( new PaymentException( string.Format( "Unknown transaction {0} in Process", transactionId ) ) );

		}

	}


	/// <summary>
	/// Looks the plugin up again by the transaction's payment name. Finish decides the outcome. In
	/// both cases the transaction is tracked and removed, and is_payment_finished is set only on
	/// success.
	/// </summary>
	UTask<Transaction> _Process( Transaction transaction )
	{
		// check if valid plugin
		IPaymentPlugin plugin = null;
		if( !pluginMap.TryGetValue( transaction.payment, out plugin ) ) {
			Jot.Error( "Invalid payment plugin", transaction.payment, "for user", transaction.account_id );
			return UTask<Transaction>.CreateFaultedT(new PaymentException("Invalid payment plugin"));
		}

		var task = new UTask<Transaction>();
			
		// execute
		//
		//	1. Plugin - Finish
		//		instruct plugin to finish transaction now
		//
		plugin.Finish( transaction ).OnComplete += ( UTask t ) => {
			if ( t.IsFaulted ) {

				// track
				TrackError( transaction, t.Fault.Message );
				
				// clear map
				Cleanup( transaction );

				// task faulted
				task.CompleteFault( t.Fault );

			} else {
				transaction.is_payment_finished = true;

				// track
				TrackSuccess( transaction );

				// clear map
				Cleanup( transaction );

				// task succeeded
				task.CompleteResult( transaction );

			}
		};

		return task;

	}

	#endregion

	#region tracking

	void TrackSuccess( Transaction t )
	{
		var package = SBConfig.Instance.storeConfig.GetCurrencyPackage( t.current_package_id );
		// The money and package id reported here come from the current store config, not from the
		// transaction.
		GameServer.scribing.TrackIapEvents( Magic.TRACKING_IAP_TYPE_SUCCESS, t.transaction_id, package.money, "usd", t.localized_package_description, package.money, t.localized_package_price, t.localized_package_title, package.id, null, t.transaction_id );
	}

	void TrackError( Transaction t, string error )
	{
		var package = SBConfig.Instance.storeConfig.GetCurrencyPackage( t.current_package_id );
		// If the package id is no longer found in the config, the event reports money 0 and a null
		// package id.
		GameServer.scribing.TrackIapEvents( Magic.TRACKING_IAP_TYPE_ERROR, t.transaction_id, (package == null ? 0 : package.money), "usd", t.localized_package_description, (package == null ? 0 : package.money), t.localized_package_price, t.localized_package_title, (package == null ? null : package.id), error, t.transaction_id );
	}

	void TrackCancel( Transaction t, string error )
	{
		var package = SBConfig.Instance.storeConfig.GetCurrencyPackage( t.current_package_id );
		GameServer.scribing.TrackIapEvents( Magic.TRACKING_IAP_TYPE_CANCEL, t.transaction_id, (package == null ? 0 : package.money), "usd", t.localized_package_description, (package == null ? 0 : package.money), t.localized_package_price, t.localized_package_title, (package == null ? null : package.id), error, t.transaction_id );
	}

	#endregion


}
