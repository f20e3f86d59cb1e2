using LitJson;
using Copper;

/// <summary>
/// State of a single currency purchase as it passes between server, store plugin and client.
/// </summary>
public class Transaction
{
    public GeneralID account_id; //account id for the transaction

    public string transaction_id; //unique transaction id
    public string payment; //payment plugin id

    public string current_package_id; //package that is currently being processed
    public string localized_package_description;
    public string localized_package_title;
    public string localized_package_price;

    public JsonData serverPayloadForServer; //payload that is sent to Heroku/Server and will be returned from Heroku/Server to server
    public JsonData serverPayloadForClient; //payload that is also sent to Heroku/Server but will be send to client afterwards
    public JsonData clientPayload; //payload that will be returned from client to server

    public bool is_payment_finished;
    public bool is_currency_booked;

    /// <summary>
    /// Identifies the server peer that owns this transaction.
    /// </summary>
    public PeerId peer_id; // which server is handling this transaction?

    public string extra;    // used for dummy plugin only.
}
