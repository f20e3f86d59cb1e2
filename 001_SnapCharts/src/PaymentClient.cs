/*
 * Routes a client purchase request to the payment plugin registered under its payment key, then
 * reports the outcome to the server on the reliable base channel, keyed by the transaction id. A
 * faulted plugin task sends the fault's message with a null payload. The conversion callback sends
 * the JSON-serialized payload with a null error and returns the payload unchanged to the caller.
 */
using LitJson;
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using System.Text;

public class PaymentClient
{
    GameClient gameClient;
    Dictionary<string, IPaymentPlugin> pluginMap;

    public PaymentClient(GameClient _gameClient, Dictionary<string, IPaymentPlugin> _pluginMap)
    {
        gameClient = _gameClient;
        //register plugins
        pluginMap = _pluginMap;
    }
    public UTask Request(string transactionId, string payment, GeneralID accountId, string currentPackageId, JsonData serverPayloadForClient)
    {
        IPaymentPlugin paymentPlugin = null;
        // An unknown key reaches no plugin and sends nothing to the server; the caller only gets
        // the faulted task.
        if (!pluginMap.TryGetValue(payment, out paymentPlugin))
        {
            Jot.Error("Invalid payment plugin", payment, "for user", accountId);
            return UTask.CreateFaulted(new PaymentException("Invalid payment plugin"));
        }

        var rtn = paymentPlugin.RequestOnClient(transactionId, accountId, currentPackageId, serverPayloadForClient);
        rtn.OnComplete += (utask) =>
        {
            if (rtn.IsFaulted)
            {
                gameClient.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestBuyCurrencyPackageResponse(transactionId, null, rtn.Fault.Message));
            }
        };
        return rtn.Convert<JsonData>((JsonData payload) =>
        {
            // A null payload is forwarded as null rather than serialized.
            string serializedPayload = (payload == null) ? null : payload.ToJson();
            gameClient.LocalPeer.SendToServer(ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ServerRequestBuyCurrencyPackageResponse(transactionId, serializedPayload, null));

            return payload;
        });
    }
}
