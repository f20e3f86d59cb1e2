/*
 * Connects Steam microtransaction authorization to the client side of a purchase. A hidden helper
 * object, kept across scene loads, waits for Steam to start and then registers Steamworks
 * callbacks. These forward overlay and authorization events to two static actions. RequestOnClient
 * installs handlers on those actions and returns a task that ends when the user authorizes,
 * declines, or closes the overlay. The server steps, Finish and Cancel all fault with a
 * PaymentException, so this plugin only drives the client part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using Steamworks;
using Allera;
using VeldeNia.Common;

public class PaymentPluginSteamHelper : MonoBehaviour
{
	protected Callback<MicroTxnAuthorizationResponse_t> m_MicroTxnAuthorizationResponse;
	protected Callback<GameOverlayActivated_t> m_GameOverlayActivated;
	
	public static Action<GameOverlayActivated_t> OnGameOverlayActivated;
	public static Action<MicroTxnAuthorizationResponse_t> OnMicroTxnAuthorizationResponse;
	
	/// <summary>
	/// Runs as a coroutine that polls once per second until SteamManager reports that it is
	/// initialized, and only then creates the callbacks. Events that arrive before that point are
	/// not forwarded.
	/// </summary>
	IEnumerator Start() { 

		// wait until steam comes up
		while(!SteamManager.Initialized) {
			yield return new WaitForSeconds(1.0f);
		}

		// add callback
		m_MicroTxnAuthorizationResponse = Callback<MicroTxnAuthorizationResponse_t>.Create( OnMicroTxnAuthorizationResponseCallback );
		m_GameOverlayActivated = Callback<GameOverlayActivated_t>.Create( OnGameOverlayActivatedCallback );

	}

	void OnGameOverlayActivatedCallback( GameOverlayActivated_t pCallback )
	{
		// The action is null when no purchase is waiting, and then the event is dropped.
		if(OnGameOverlayActivated != null) {
			OnGameOverlayActivated( pCallback );
		}
	}

	void OnMicroTxnAuthorizationResponseCallback( MicroTxnAuthorizationResponse_t pCallback )
	{
		if(OnMicroTxnAuthorizationResponse != null) {
			OnMicroTxnAuthorizationResponse( pCallback );
		}
	}
}

public class PaymentPluginSteam : IPaymentPlugin
{
	UTaskCache<GeneralID, PaymentUserInfo> userInfoCache;

	const string ALLERA_PAYMENT = "steam";

	public PaymentPluginSteam( Backend.IApiClient _api )
	{
		// make a helper because we need to hook into the steam callbacks
		var helper = UnityEngine.Object.FindObjectOfType<PaymentPluginSteamHelper>();
		// At most one helper is created here: an existing one is reused. A new one is hidden, not
		// saved with the scene, and kept across scene loads.
		if(helper == null) {
			Jot.Out( "Setup steam payment helper" );
			var helper_go = new GameObject( "PaymentPluginSteamHelper" );
			helper_go.hideFlags = HideFlags.HideAndDontSave;
			GameObject.DontDestroyOnLoad( helper_go );
			helper_go.AddComponent<PaymentPluginSteamHelper>();
		}
	}

	public UTask<String> RequestCountryCode( GeneralID player_id )
	{
		return userInfoCache.Get( player_id ).Convert( (userInfo) => { return userInfo.CountryCode; } );
	}

	public UTask<String> RequestCurrencyCode( GeneralID player_id )
	{
		return userInfoCache.Get( player_id ).Convert( (userInfo) => { return userInfo.CurrencyCode; } );
	}

	public UTask RequestOnServer( Transaction transaction )
	{
		return UTask<String>.CreateFaultedT( new PaymentException( "Not available on client" ) );
	}


	static Func<PaymentUserInfo, string> acn;
	static Func<PaymentUserInfo, string> aco;

	public UTask<JsonData> RequestOnClient( string transaction_id, GeneralID player_id, string current_package_id, JsonData serverPayloadForClient )
	{
		var task = new UTask<JsonData>();

		// this is a hack to close the store when the popup get's dismissed by the user
		PaymentPluginSteamHelper.OnGameOverlayActivated = (GameOverlayActivated_t result) => {
			Jot.Msg( "store", "Steam GameOverlayActivated", result.m_bActive );

			// When the steam overlay closes take it as transaction declined
			if( result.m_bActive == 0 ) {
				// Both actions are cleared before the task completes, so only the first of the two
				// events completes the task.
				PaymentPluginSteamHelper.OnGameOverlayActivated = null;
				PaymentPluginSteamHelper.OnMicroTxnAuthorizationResponse = null;

				task.CompleteFault( new PaymentException( Magic.PAYMENT_ERROR_CANCEL ) );
			}
			
		};

		//User finished the transaction successfully
		PaymentPluginSteamHelper.OnMicroTxnAuthorizationResponse = (MicroTxnAuthorizationResponse_t result) => {
			Jot.Msg( "store", "Steam MicroTxnAuthorizationResponse", result.m_bAuthorized, result.m_ulOrderID, result.m_unAppID );
			// An authorized response becomes the client payload, with the order id and app id as
			// decimal strings, for example OrderID "12345".
			if( result.m_bAuthorized == 1 ) {
				JsonData clientPayload = new JsonData();
				clientPayload["OrderID"] = result.m_ulOrderID.ToString();
				clientPayload["AppID"] = result.m_unAppID.ToString();

				PaymentPluginSteamHelper.OnGameOverlayActivated = null;
				PaymentPluginSteamHelper.OnMicroTxnAuthorizationResponse = null;

				task.CompleteResult( clientPayload );

			} else {

				PaymentPluginSteamHelper.OnGameOverlayActivated = null;
				PaymentPluginSteamHelper.OnMicroTxnAuthorizationResponse = null;

				task.CompleteFault( new PaymentException( "User did not authorize transaction" ) );

			}
		};

		// done
		return task;

	}

	public UTask Finish( Transaction transaction )
	{
		return UTask<String>.CreateFaultedT( new PaymentException( "Not available on client" ) );
	}

	public UTask Cancel( Transaction transaction )
	{
		return UTask.CreateFaulted( new PaymentException( "It is not possible to cancel from within the game" ) );
	}

}
