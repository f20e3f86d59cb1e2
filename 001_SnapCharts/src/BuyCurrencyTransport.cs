/*
 * Runs the in-game currency purchase flow. It loads the packages for a payment method from the
 * server, sends a buy request for one package, then waits for a "buycurrencypackage.complete"
 * message whose id matches the transaction id the server returned. Whenever the method, the
 * package list or the requested package changes, OnRefresh subscribers receive all three, and the
 * package list is null while loading. Init must run first, since it registers the completion
 * listener and selects the only method.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class BuyCurrencyTransport
{
	public event System.Action<string, List<StoreCurrencyPackage>, StoreCurrencyPackage> OnRefresh;

	/// <summary>
	/// Shown as work in progress until the completion message or CancelTransaction settles it;
	/// created only after the server returns a transaction id.
	/// </summary>
	private UTask<string> runningTransactionTask;
	/// <summary>
	/// Null when idle, the placeholder "requested" while the buy RPC is pending, then the server's
	/// transaction id; any non-null value blocks a new purchase.
	/// </summary>
	private string runningTransactionId;

	public string RunningTransactionId { get { return runningTransactionId; } }

	private List<StoreCurrencyPackage> currentPackages = null;
	private string currentMethod = null;
	private StoreCurrencyPackage requestedPackage;

	public List<string> Methods { get { return _methods; } }
	private List<string> _methods = new List<string>();

	public string Method { get { return currentMethod; } }

	private GameObject context = null;

	public void Init(GameObject _context)
	{
		this.context = _context;

		// The listener is tied to the context object; messages for another id, or arriving while
		// no task exists, are ignored.
		Messenger.AddListener<string, bool, string>(
			"buycurrencypackage.complete", this.context,
			delegate(string transactionId, bool isFaulted, string error)
			{
				if (this.runningTransactionId == transactionId && this.runningTransactionTask != null)
				{
					if (isFaulted)
					{
						this.runningTransactionTask.CompleteFault(new System.Exception(error));
						if (ChatPanel.Instance != null)
						{
							ChatPanel.Instance.AddText(TextMachine.GetStore("buy_currency_failed"), Magic.COLOR_NEGATIVE);
						}
					}
					else
					{
						this.runningTransactionTask.CompleteResult(transactionId);
						if (ChatPanel.Instance != null)
						{
							ChatPanel.Instance.AddText(TextMachine.GetStore("buy_currency_ok"), Magic.COLOR_POSITIVE);
						}
						// The text comes from requestedPackage, which RequestBuyPackage set before
						// sending the request.
						string message = TextMachine.FormatSafe(
							TextMachine.GetStore("buy_currency_ok_notification"),
							requestedPackage.currency_val,
							TextMachine.GetStoreCurrencyName(requestedPackage.currency_id));
						InventoryNotificationManager.Instance.NotifyPurchase(requestedPackage.id, "ItemCurrencyProduct", null, message);
					}
					// Clearing both fields ends the transaction, so RequestBuyPackage accepts the
					// next one.
					this.runningTransactionId = null;
					this.runningTransactionTask = null;
				}
			});

		_methods.Add("steam");

		Refresh();

		// With a single method there is nothing to choose, so its packages are loaded at once.
		if( _methods.Count == 1 )
			RequestPaymentMethod(_methods[0]);
	}

	private void Refresh()
	{
		if (OnRefresh != null)
		{
			OnRefresh(currentMethod, currentPackages, requestedPackage);
		}
	}

	public void RequestPaymentMethod(string payment)
	{
		var fut = GameClient.Instance.LocalPeer.RPCToServer(
			ChannelIndex.BaseReliable,
			GeneratedDispatcher.Pack_ServerGetBuyCurrencyPackages(payment));

		// Listeners get a null list for the new method until the reply arrives, not the previous
		// method's packages.
		currentPackages = null;
		currentMethod = payment;
		Refresh();

		PlayerHud.Instance.ShowWorkInProgress((Copper.RPCFuture<List<StoreCurrencyPackage>>)fut).OnResult += delegate (Copper.RPCFuture<List<StoreCurrencyPackage>> fut2)
		{
			if (fut2.IsFaulted)
			{
				// On failure the list stays null.
				Jot.Error(fut2.Fault);
			}
			else
			{
				currentPackages = fut2.Result;
				Refresh();
			}
		};
	}

	public void RequestBuyPackage(StoreCurrencyPackage package)
	{
		if (this.runningTransactionId != null)
		{
			Jot.Warn("There is already a transaction running");
			return;
		}

		requestedPackage = package;
		string pubUserId = null;
		// Only package ids containing "steam" send the Steam app id as a string; others send null.
		if (package.id.Contains("steam"))
		{
			pubUserId = string.Format("{0}", Steamworks.SteamUtils.GetAppID());
		}
		var fut = GameClient.Instance.LocalPeer.RPCToServer(
			ChannelIndex.BaseReliable,
			GeneratedDispatcher.Pack_ServerRequestBuyCurrencyPackage(package.id, pubUserId));

		// The placeholder is set before the reply, so a second request during the RPC hits the
		// warning above.
		this.runningTransactionId = "requested";

		PlayerHud.Instance.ShowWorkInProgress((Copper.RPCFuture<string>)fut).OnResult += delegate (Copper.RPCFuture<string> fut2)
		{
			if (!fut2.IsFaulted)
			{
				this.runningTransactionTask = new UTask<string>();
				this.runningTransactionId = fut2.Result;
				PlayerHud.Instance.ShowWorkInProgress(this.runningTransactionTask);
			}
			else
			{
				// A failed request resets the id so the player can try again.
				this.runningTransactionId = null;
			}
		};
	}

	public void CancelTransaction()
	{
		// During the "requested" phase no task exists yet, so this call changes nothing.
		if (this.runningTransactionTask != null)
		{
			this.runningTransactionTask.CompleteFault(new System.Exception("Closed buy currency dialog"));
			this.runningTransactionTask = null;
			this.runningTransactionId = null;
		}
	}
}
