/*
 * Trade settings: timeouts, a slot limit, default values, market tax percentages with a
 * per-transaction minimum, fee currency keys with a main-to-extra multiplier, and a list of item
 * value entries, each holding tags, a tier defaulting to -1, soulbound flags and two values.
 */
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;

public class TradeConfig
{
    public float timeout = 60;
    public int itemTradeSlotLimit = 4;
    public int defaultValue;
    public int defaultValueExtra;
    public int marketTaxPercentage100; // 50 =+ 50% tax
    public int marketTaxExtraPercentage100; // 50 =+ 50% tax
    public string feeCurrencyKey = "gold";
    public string feeExtraCurrencyKey = "scrap";
    public int minTaxPerTransactionInCurrency;
    public int minTaxPerTransactionInCurrencyExtra;
    public float currencyMainToExtraMultiplier = 1;
    public float tradeBubbleTimeout = 4;

    public List<ItemValue> itemTradeValues;

}

public class ItemValue
{
    public TagSet extraTags;
    public int tier = -1;
    public bool soulbound;
    public bool filterOnSoulbound;

    public int value;
    public int valueExtra;
}
