/*
 * Builds the payment plugin map, keyed "dummy" and "steam", for the payment client; the Steam
 * plugin gets a null backend client when the game has no Persist.
 */
using System.Collections.Generic;

public static class PaymentPlugins
{
    public static Dictionary<string, IPaymentPlugin> Create(GameBase game)
    {
        var list = new Dictionary<string, IPaymentPlugin>();
        list["dummy"] = new PaymentPluginDummy();
        list["steam"] = new PaymentPluginSteam(game.Persist == null ? null : game.Persist.backendClient);
        return list;
    }
}
