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

        public string defaultCurrencyKey = "gold";

        /// <summary>
        /// Items whose uses are below the base item's uses cannot be traded, so only unused items
        /// of a tradable type pass.
        /// </summary>
        public static bool IsPossibleToTrade(InventoryItem item) {
            if (item == null) {
                return false;
            }

            var baseItem = GameBase.GetItem(item.defId);
            if (baseItem == null) {
                return false;
            }

            var usesAreNotFull = item.uses < baseItem.uses;

            return baseItem.tradable && !usesAreNotFull;
        }

        /// <summary>
        /// Checks that this player can pay and receive their side of the offer; result gives the
        /// first reason found, and any exception counts as UNKNOWN and returns false.
        /// </summary>
        public static bool CanFulfilOffer(PlayerRecord playerRecord, bool isInitiator, OfferComplete offer, out FulfilResult result)
        {
            try
            {
                var tradeConfig = SBConfig.Instance.tradeConfig;
                result = FulfilResult.UNKNOWN;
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
                    // Only this player's share of the fee is added, to the same total as any
                    // currency they offer, so both are checked against the balance together.
                    var currencyFeeVal = isInitiator ? offer.GetFeeInitiatorAndTarget().Item1 : offer.GetFeeInitiatorAndTarget().Item2;
                    wholeOfferCurrency.IncValue(offer.FeeCurrencyKey, currencyFeeVal);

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
                    // Counts by item id, so the same item listed twice is rejected.
                    if (offerPart.Items.Count(_it => it.id == _it.id) > 1)
                    {
                        result = FulfilResult.DUPLICATE_ITEM;
                        return false;
                    }
                }
                var maxItemsToTrade = SBConfig.Instance.tradeConfig.itemTradeSlotLimit;
                // Both sides are limited, since this player also receives the other side's items.
                if (offerPart.Items.Count > maxItemsToTrade || offerReceiverPart.Items.Count > maxItemsToTrade)
                {
                    result = FulfilResult.TOO_MANY_SLOTS_USED;
                    return false;
                }
                var stdInv = playerRecord.currentPlaneRecord.stdInv;

                // This is the cargo used after receiving the other side's items; items this player
                // gives away are not subtracted.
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
