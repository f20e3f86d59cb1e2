/*
 * Keeps the list of trades and the rules for building, pricing and checking their offers. Request
 * starts a trade with both sides set to the default currency. ChangeOffer replaces one side's part
 * and recomputes the fee with CalculateFee. CanFulfilOffer checks whether a player's record can
 * pay its side plus its fee share, and has room for what it will receive. CalculateFee and
 * CanFulfilOffer read tradeConfig from SBConfig.Instance.
 */
using DarkConfig;
using VeldeNia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SecureTrade
{
    public class Manager
    {
        public enum FulfilResult
        {
            OK,
            UNKNOWN,
            NOT_ENOUGH_CURRENCY,
            NOT_ENOUGH_CARGO_SPACE,
            NEGATIVE_CURRENCY_VALUE,
            INVALID_ITEM,
            TOO_MANY_SLOTS_USED,
            UNTRADABLE_ITEM,
            CURRENCY_NOT_ALLOWED,
            SELF_TRADE_NOT_ALLOWED,
            DUPLICATE_ITEM
        }

        /// <summary>
        /// Currency key given to both sides of every trade created by Request.
        /// </summary>
        public string defaultCurrencyKey = "gold";

        /// <summary>
        /// The server's trades: asked for, then open once the target agreed, until they end.
        /// </summary>
        public readonly List<Trade> Trades = new List<Trade>();

        public Trade Find(int initiatorShortId, int targetShortId)
        {
            // Matches only this exact initiator and target pair; unlike IsBetween, the two roles
            // are not interchangeable.
            return Trades.Find(it => it.InitiatingParty.ShortId == initiatorShortId && it.TargetParty.ShortId == targetShortId);
        }

        /// <summary>
        /// A new trade between the two, both sides empty and offering the default currency; one
        /// already between them is dropped.
        /// </summary>
        public Trade Request(Party initiator, Party target)
        {
            // IsBetween ignores direction, so a request from B to A also removes an earlier trade
            // from A to B.
            Trades.RemoveAll(it => it.IsBetween(initiator.ShortId, target.ShortId));
            // LastChangeTime is Unity's Time.time, in seconds since startup.
            var trade = new Trade { InitiatingParty = initiator, TargetParty = target, LastChangeTime = Time.time };
            trade.Offer.Initiator.PlayerShortId = initiator.ShortId;
            trade.Offer.Initiator.CurrencyKey = defaultCurrencyKey;
            trade.Offer.Target.PlayerShortId = target.ShortId;
            trade.Offer.Target.CurrencyKey = defaultCurrencyKey;
            Trades.Add(trade);
            return trade;
        }

        /// <summary>
        /// One side's new offer: its currency amount and items, and the fee settings. Any change
        /// withdraws both accepts and makes a new version, which the accepts must name.
        /// </summary>
        public static void ChangeOffer(Trade trade, Offer offer)
        {
            // offer.PlayerShortId must belong to one of the two parties; otherwise part is null
            // and the next line throws.
            OfferPart part = trade.GetOfferPartByShortId(offer.PlayerShortId);
            part.CurrencyVal = offer.CurrencyVal;
            // A null item list becomes an empty one, so CalculateFee and the serializers can loop
            // over it.
            part.Items = offer.Items ?? new List<InventoryItem>();
            // The fee settings belong to the whole trade, so whichever side changes its offer last
            // sets them.
            trade.Offer.Fee = offer.Fee;
            trade.Offer.FeeCurrency = offer.FeeCurrency;
            // Computed after this side is updated, so the fee counts the other side's current
            // currency and items too.
            trade.Offer.FeeCurrencyVal = CalculateFee(trade.Offer);
            trade.Offer.Initiator.Accepted = false;
            trade.Offer.Target.Accepted = false;
            trade.Version++;
            trade.LastChangeTime = Time.time;
        }

        /// <summary>
        /// The market tax on what changes hands (the currencies, and each item at the value of the
        /// first trade value it matches, else the default), in the fee's currency, at least the
        /// minimum per transaction.
        /// </summary>
        public static int CalculateFee(OfferComplete offer)
        {
            var config = SBConfig.Instance.tradeConfig;
            // EXTRA changes every term: currency is multiplied by currencyMainToExtraMultiplier,
            // items use their extra values, and the extra tax percentage and minimum apply.
            bool extra = offer.FeeCurrency == FeeCurrencyMode.EXTRA;
            float value = 0;
            // Both sides' currency amounts count; their CurrencyKey is not consulted.
            foreach (var part in new[] { offer.Initiator, offer.Target })
            {
                value += part.CurrencyVal * (extra ? config.currencyMainToExtraMultiplier : 1f);
                foreach (var item in part.Items)
                {
                    var tags = GameBase.GetItem(item.defId).extraTags;
                    // The first matching row wins, so config order decides the value. A tier below
                    // 0 matches any tier, soulbound is compared only when filterOnSoulbound is
                    // set, and null extraTags match any item.
                    var itemValue = config.itemTradeValues == null ? null : config.itemTradeValues.FirstOrDefault(it =>
                        (it.tier < 0 || it.tier == item.GetTier())
                        && (!it.filterOnSoulbound || it.soulbound == item.soulbound)
                        && (it.extraTags == null || (tags != null && tags.HasAll(it.extraTags))));
                    if (itemValue != null)
                        value += extra ? itemValue.valueExtra : itemValue.value;
                    else
                        value += extra ? config.defaultValueExtra : config.defaultValue;
                }
            }
            int percent = extra ? config.marketTaxExtraPercentage100 : config.marketTaxPercentage100;
            int minimum = extra ? config.minTaxPerTransactionInCurrencyExtra : config.minTaxPerTransactionInCurrency;
            // Example: a value of 250 at 3 percent gives ceil(7.5) = 8, and with a minimum of 10
            // the fee is 10.
            return Mathf.Max(minimum, Mathf.CeilToInt(value * percent / 100f));
        }

        public static bool IsPossibleToTrade(InventoryItem item) {
            if (item == null) {
                return false;
            }

            var baseItem = GameBase.GetItem(item.defId);
            if (baseItem == null) {
                return false;
            }

            // Only items whose uses are at least the base item's uses can be traded, so partly
            // used items are refused.
            var usesAreNotFull = item.uses < baseItem.uses;

            return baseItem.tradable && !usesAreNotFull;
        }

        /// <summary>
        /// Runs its checks in order and stops at the first failure, writing the reason to result. A
        /// thrown exception is logged and reported as UNKNOWN with false.
        /// </summary>
        public static bool CanFulfilOffer(PlayerRecord playerRecord, bool isInitiator, OfferComplete offer, out FulfilResult result)
        {
            try
            {
                var tradeConfig = SBConfig.Instance.tradeConfig;
                result = FulfilResult.UNKNOWN;
                // A missing offer, record, current plane or standard inventory returns false with
                // result UNKNOWN.
                if (offer == null || playerRecord == null)
                {
                    return false;
                }
                if (playerRecord.currentPlaneRecord == null || playerRecord.currentPlaneRecord.stdInv == null)
                {
                    return false;
                }
                if (offer.Initiator.PlayerShortId == offer.Target.PlayerShortId)
                {
                    result = FulfilResult.SELF_TRADE_NOT_ALLOWED;
                    return false;
                }

                // Check currency
                var wholeOfferCurrency = new Dictionary<string, int>();
                if (offer.Target.CurrencyVal < 0 || offer.Initiator.CurrencyVal < 0)
                {
                    result = FulfilResult.NEGATIVE_CURRENCY_VALUE;
                    return false;
                }
                if (!string.IsNullOrEmpty(offer.FeeCurrencyKey))
                {
                    // This player's share of the fee, chosen by FeeMode: all of it, none of it, or
                    // half. For an even split the initiator pays the rounded-up half, so a fee of
                    // 5 costs the initiator 3 and the target 2.
                    var currencyFeeVal = isInitiator ? offer.GetFeeInitiatorAndTarget().Item1 : offer.GetFeeInitiatorAndTarget().Item2;
                    // wholeOfferCurrency gathers, by currency key, everything this player must
                    // hold, and a single HasEnoughCurrency call then checks it.
                    wholeOfferCurrency.IncValue(offer.FeeCurrencyKey, currencyFeeVal);

                    // Only the two fee currency keys configured in tradeConfig are accepted.
                    if (offer.FeeCurrencyKey != tradeConfig.feeCurrencyKey && offer.FeeCurrencyKey != tradeConfig.feeExtraCurrencyKey)
                    {
                        result = FulfilResult.CURRENCY_NOT_ALLOWED;
                        return false;
                    }
                }

                var offerPart = isInitiator ? offer.Initiator : offer.Target;
                if (offerPart != null && !string.IsNullOrEmpty(offerPart.CurrencyKey))
                {
                    wholeOfferCurrency.IncValue(offerPart.CurrencyKey, offerPart.CurrencyVal);
                }
                if (!StoreManager.HasEnoughCurrency(playerRecord, wholeOfferCurrency))
                {
                    result = FulfilResult.NOT_ENOUGH_CURRENCY;
                    return false;
                }
                var offerReceiverPart = isInitiator ? offer.Target : offer.Initiator;
                // Each offered item must be found in the player's standard inventory, pass
                // IsPossibleToTrade, and appear only once by id.
                foreach (var it in offerPart.Items)
                {
                    if (playerRecord.currentPlaneRecord.stdInv.Find(it) == Inventory.InventoryPosition.Invalid)
                    {
                        result = FulfilResult.INVALID_ITEM;
                        return false;
                    }
                    if (!IsPossibleToTrade(it))
                    {
                        result = FulfilResult.UNTRADABLE_ITEM;
                        return false;
                    }
                    if (offerPart.Items.Count(_it => it.id == _it.id) > 1)
                    {
                        result = FulfilResult.DUPLICATE_ITEM;
                        return false;
                    }
                }
                var maxItemsToTrade = SBConfig.Instance.tradeConfig.itemTradeSlotLimit;
                // The slot limit applies to both sides and counts entries in the item lists.
                if (offerPart.Items.Count > maxItemsToTrade || offerReceiverPart.Items.Count > maxItemsToTrade)
                {
                    result = FulfilResult.TOO_MANY_SLOTS_USED;
                    return false;
                }
                var stdInv = playerRecord.currentPlaneRecord.stdInv;

                // Despite the name, this is the cargo that would be in use after receiving: the
                // current count plus incoming items. For example, 18 used plus 3 incoming makes
                // 21, which fails against a capacity of 20. Items this player gives away are not
                // subtracted.
                var estimatedFreeCargoSlots = stdInv.CargoUsedCount + offerReceiverPart.Items.Count;
                if (estimatedFreeCargoSlots > stdInv.CargoCapacity)
                {

                    result = FulfilResult.NOT_ENOUGH_CARGO_SPACE;
                    return false;
                }
              
                result = FulfilResult.OK;
                return true;
            }
            catch(Exception ex)
            {
                Jot.Error("trade fulfil check failed", ex.Message, ex.StackTrace);
                result = FulfilResult.UNKNOWN;
                return false;
            }
        }
    }
}
