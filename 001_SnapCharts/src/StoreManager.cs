/*
 * Keeps a game's store: Init builds a fresh store environment from the global store configuration,
 * checks it and fills in product defaults, then Update periodically runs the store algorithms over
 * the shelves when this instance runs the store itself. Shelves sent from elsewhere replace a
 * store's content through UpdateStoreContent, which first moves the old items into the recently
 * removed list so that a purchase just after a refresh can still be honoured. Purchase checks read
 * the shelves and the player record: availability now or within the grace timeout, account limits
 * and inventory space. Granting a product runs on the server and mirrors a local preview on the
 * client. Static helpers turn price tags into effective prices and rich-text currency lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// State lives in the StoreEnv built by Init; every method that reads env.config or env.shelves
/// expects Init to have run, except the reads that guard against a null env.
/// </summary>
public class StoreManager
{
	/// <summary>
	/// Set only by Init; Update returns at once while this is false.
	/// </summary>
	private bool ready;
	/// <summary>
	/// Time of the last store run on the realtimeSinceStartup clock; float.MinValue makes the next
	/// Update run the store without waiting a period.
	/// </summary>
	private float lastUpdateTime;
	/// <summary>
	/// When false, Update never runs the store algorithms, and shelves change only through
	/// UpdateStoreContent.
	/// </summary>
	private bool runStoreUpdates;
	/// <summary>
	/// Used to assert whether this side is server or client, to reach the server's give methods and
	/// persistence, and to send the give notification.
	/// </summary>
	private GameBase game;
    /// <summary>
    /// Holds the config, the shelves by shelf id, the stored shelf data by the same key, and the
    /// recently removed items.
    /// </summary>
    private StoreEnv env;

	/// <summary>
	/// Raised with the store id after UpdateStoreContent has written the new shelves, so listeners
	/// read the new content.
	/// </summary>
	public event Action<string> OnStoreContentUpdate;
 
    /// <summary>
    /// Keeps only the game reference; nothing else is usable until Init runs.
    /// </summary>
    public StoreManager(GameBase _game)
    {
		game=_game;
    }

    /// <summary>
    /// Each call replaces the whole environment, so shelves and recently removed items from an
    /// earlier call are dropped. The config check only logs; ExtendConfig then writes defaults into
    /// the products, so product names, descriptions, tags and sort orders are complete once Init
    /// returns.
    /// </summary>
    public void Init(bool isServer, bool _runStoreUpdates, bool runCheck = true, bool runExtendConfig = true)
    {
        env = new StoreEnv();
        // The environment points at the global store configuration, which ExtendConfig then
        // modifies through this reference.
        env.config = SBConfig.Instance.storeConfig;
        env.shelves = new Dictionary<string, StoreShelve>();
        env.storage = new Dictionary<string, RevisionedStoredData<StoreShelve>>();

        if (runCheck) {
            CheckConfig(env.config);
        }
        if (runExtendConfig) {
            ExtendConfig(env.config);  
        }

        runStoreUpdates=_runStoreUpdates;
        // A client takes the shelves the server sends. A server keeps no stored shelves to wait
        // for here: it starts with empty ones, and the store that it runs fills them on its first
        // Update.
        ready = true;
        // Forces the first Update after Init to run the store without waiting a full update
        // period.
        lastUpdateTime = float.MinValue;
    }
    
	/// <summary>
	/// Validation only: every problem is written to the error log and nothing is thrown or removed,
	/// so a broken product stays in the configuration.
	/// </summary>
	private void CheckConfig( StoreConfig config )
    {
		using (AnomalyScript.Detector.Block("StoreManager.CheckConfig"))
		{
			/* go through list and check things individually */
			if ( config.products != null )
			{
				// First pass: each item a product grants must have an item config, and an item
				// whose first unlock action names an unlock id must match some plane variant.
				foreach(StoreProduct product in config.products)
				{
					if ( product.items != null )
					{
						foreach (string itemDefId in product.items)
						{
							ItemConfig itemConfig = SBConfig.Instance.GetItemConfig(itemDefId);
							if (itemConfig==null)
							{
								// Unknown items are logged and skipped, so the unlock check below
								// only sees items that have a config.
								Jot.Error("store product",product.id,"with unknown item",itemDefId);
								continue;
							}

							// item that unlock variants needs to unlock a valid planevariant
							if (itemConfig!=null && itemConfig.BoundActionCount>0)
							{
								// Only the first UnlockAction of the item is checked; any later
								// unlock actions are ignored.
								var unlock = itemConfig.boundActions.FirstOrDefault(it=>it is UnlockAction);
								if (unlock!=null)
								{
									PlayerClassConfig playerClassConfig;
									VariantConfig variantConfig;
									if (!SBConfig.Instance.TryToFindPlaneVariantThatUnlocksWith((unlock as UnlockAction).item_id,out playerClassConfig,out variantConfig))
									{
										Jot.Error("store product",product.id,"contains an broken unlock item",itemDefId);
									}
								}

							}
						}
					}
				}
			}

			//product id & price id cant be empty or duplicated
			if ( config.products != null )
			{
				// Second pass, per product: price ids must be unique within the product, every
				// product needs at least one price, and no price may have an empty id.
				foreach(StoreProduct product in config.products)
				{
					// The label carries the product id, so a duplicate price id is reported
					// against its product; the same price id in two different products is allowed.
					CheckDuplicateString(product.EnumPriceTags(),it=>it.id,"store product price id " + product.id); // also duplicate keep track of things local to the product

					// check tags
					if (!product.EnumPriceTags().Any()) 
					{
						Jot.Error("store product without prices", product.id);
					}
					if (product.EnumPriceTags().Any(it=>string.IsNullOrEmpty(it.id)))
					{
						Jot.Error("store product without price id", product.id);
					}

					// logic for max_per_account values
					{
						// A positive max_per_account needs something to count: each enabled count
						// flag needs a non-empty list of the matching kind, and at least one flag
						// or a limiting account item must be set, mirroring the checks
						// IsProductBuyable makes.
						if (product.max_per_account > 0)
						{
							if (product.max_per_account_count_account_items)
							{					
								if (product.account_items == null || product.account_items.Length==0)
								{
									Jot.Error("store product with max_per_account > 0 and counting_account_items but there is no account item embedded that we could use for counting", product.id);
								}
							}
							if (product.max_per_account_count_unlocks)
							{					
								if (product.unlocks == null || product.unlocks.Length==0)
								{
									Jot.Error("store product with max_per_account > 0 and unlocks but there is no account item embedded that we could use for counting", product.id);
								}
							}
							if (product.max_per_account_count_items)
							{					
								if (product.items == null || product.items.Length==0)
								{
									Jot.Error("store product with max_per_account > 0 and items but there is no account item embedded that we could use for counting", product.id);
								}
							}
							if (
								!product.max_per_account_count_account_items
								&& !product.max_per_account_count_unlocks 
								&& !product.max_per_account_count_items
								&& string.IsNullOrEmpty(product.max_per_account_limiting_account_item)
								)
							{
								Jot.Error("store product with max_per_account > 0 but all counts are disabled and not max_per_account_limiting_account_item specified", product.id);
							}
						}
					}
				}
			}

			//product, stores & fillers id cant be empty or duplicated
			if ( config.products != null )
			{
				// Last pass: ids must be unique across all products, all stores and all fillers,
				// each list checked on its own.
				CheckDuplicateString(config.products,it=>it.id, "store product id");
			}
			if ( config.stores != null )
			{
				CheckDuplicateString(config.stores,it=>it.id, "store store id");
			}
			if ( config.fillers != null )
			{
				CheckDuplicateString(config.fillers,it=>it.id, "store filler id");
			}
		}
    }

    /// <summary>
    /// Fills defaults into every product and gives products whose sort_order is 0 their 1-based
    /// position in the list; for example the third product with sort_order 0 becomes 3. Products
    /// with a non-zero sort_order keep it, and the counter still advances past them.
    /// </summary>
    private void ExtendConfig(StoreConfig config)
    {
        using (AnomalyScript.Detector.Block("StoreManager.ExtendConfig"))
        {
            int defaultSortOrder = 0;
            foreach (var storeProduct in config.products)
            {
                ExtendProductWithDefaults(storeProduct);

                ++defaultSortOrder;
                if (storeProduct.sort_order == 0)
                {
                    storeProduct.sort_order = defaultSortOrder;
                }
            }
        }
    }

    /// <summary>
    /// Adds a tag once: a null list is replaced by a new list holding the tag, which is why the
    /// list is passed by ref, so the product's own field is written.
    /// </summary>
    private void EnsureTag(ref List<string> tags, string tag)
    {
        if (tags != null)
        {
            if (!tags.Contains(tag))
                tags.Add(tag);
        }
        else
        {
            tags = new List<string> { tag };
        }
    }

    /// <summary>
    /// Name and description are taken from the first source that yields a non-empty text: the store
    /// text for the product id, then, for the name, a quick chat text when the first unlock is an
    /// emote, then texts guessed from the first item, then the store text looked up with false as
    /// the extra argument. Only the first item and the first unlock are used.
    /// </summary>
    public void ExtendProductWithDefaults(StoreProduct product)
    {
        var firstItem = (product.items == null || product.items.Length <= 0) ? null : product.items[0];
        var firstUnlock = (product.unlocks==null || product.unlocks.Length<=0) ? null : product.unlocks[0];
        if (string.IsNullOrEmpty(product.name))
        {
            product.name = TextMachine.GetStoreProductName(product.id);
        }
        if (string.IsNullOrEmpty(product.desc))
        {
            product.desc = TextMachine.GetStoreProductDesc(product.id);
        }
        // Finds the quick chat whose unlock item matches the first unlock and uses its text as the
        // name; the loop stops at the first match even if the name was already set.
        if (firstUnlock!=null && firstUnlock.Contains("emote"))
        {
            foreach( var it in SBConfig.Instance.QuickChatConfigs.configsByStringId)
            {
                if (it.Value.unlock_item_id==firstUnlock)
                {
                    if (string.IsNullOrEmpty(product.name))
                    {
                        product.name = TextMachine.GetQuickChat(it.Key);
                    }
                    break;
                }
            }
        }

        // Item-based defaults need both a first item and its config; a product whose first item
        // has no config gets no automatic tags, icon or color.
        var itemConfig = (firstItem==null) ? null : SBConfig.Instance.GetItemConfig(firstItem);
        if (itemConfig != null && firstItem!=null)
        {
            // Tags come from the first item id's prefix plus its config's tier and slot; for
            // example an id starting with "key_" of tier 2 adds "item", "item_key" and
            // "item_tier_2" plus its slot tag, each only if missing.
            if (!product.no_automatic_tags)
            {
                // add standard tags
                EnsureTag(ref product.tags,"item");
                if (firstItem.StartsWith("key_")) EnsureTag(ref product.tags,"item_key");
                if (firstItem.StartsWith("dye_")) EnsureTag(ref product.tags,"item_dye");
                if (firstItem.StartsWith("consumable_")) EnsureTag(ref product.tags,"item_consumable");
                if (firstItem.StartsWith("unlock_")) EnsureTag(ref product.tags,"item_unlock");
                EnsureTag(ref product.tags,string.Format("item_tier_{0}",itemConfig.tier));
                EnsureTag(ref product.tags,string.Format("item_slot_{0}",itemConfig.slot));
            }

            // default name
            if (string.IsNullOrEmpty(product.name))
            {
                product.name = GuessItemName(firstItem);
            }
         
            // default desc
            if (string.IsNullOrEmpty(product.desc))
            {
                product.desc = GuessItemDesc(firstItem);
            }
            
            // default icon from first item
            if (string.IsNullOrEmpty(product.icon))
            {
                product.icon = itemConfig.icon;
            }

            // default icon color from first item
            if (string.IsNullOrEmpty(product.iconHexColor))
            {
                // The icon color is copied only when the item config has a color, so iconHexColor
                // may stay empty.
                if (itemConfig.hasColor)
                {
                    product.iconHexColor = itemConfig.hexColor;
                }
            }

        }
        

        // default/fallback name
        if (string.IsNullOrEmpty(product.name))
        {
            product.name = TextMachine.GetStoreProductName(product.id,false);
        }

        // default/fallback desc
        if (string.IsNullOrEmpty(product.desc))
        {
            // After this step the description can still be empty only if the store text lookup
            // returns an empty string.
            product.desc = TextMachine.GetStoreProductDesc(product.id);
        }
    }

        
    /// <summary>
    /// Check if itemId is a variant or dye item, then return the associated variant or full decoration config.
    /// </summary>
    public static bool GuessPlayerVariantDecorationInfo(string itemId, Decoration previousDeco, out PlayerClassConfig playerClassConfig, out VariantConfig variantConfig, out Decoration decoration)
    {
        // A null or empty id skips both checks and lands on the failing result at the end.
        if (!string.IsNullOrEmpty(itemId))
        {
            // Ids containing "variant" or "playerclass" are looked up as variant unlocks; if that
            // fails, the dye check below still runs on the same id.
            if (itemId.Contains("variant") || itemId.Contains("playerclass"))
            {
                var itemConfig = SBConfig.Instance.GetItemConfig(itemId);
                if (itemConfig != null && itemConfig.BoundActionCount>0)
                {
                    var unlock = itemConfig.boundActions.FirstOrDefault(it=>it is UnlockAction);
                    if (unlock!=null)
                    {
                        PlayerClassConfig pc;
                        VariantConfig vc;
                        if (SBConfig.Instance.TryToFindPlaneVariantThatUnlocksWith((unlock as UnlockAction).item_id,out pc,out vc))
                        {
                            playerClassConfig = pc;
                            variantConfig = vc;
                            decoration = new Decoration();
                            // The result is a new Decoration filled from the variant's decoration,
                            // so the caller's previous decoration is not used on this path.
                            decoration.ApplyFrom(vc.GetDecoration(SBConfig.Instance));
                            return true;
                        }
                    }
                }
            }
            if (itemId.Contains("dye"))
            {
                var itemConfig = SBConfig.Instance.GetItemConfig(itemId);
                if (itemConfig != null && itemConfig.BoundActionCount>0)
                {
                    var dyeItem = itemConfig.boundActions.FirstOrDefault(it=>it is DecorationAction);
                    if (dyeItem!=null)
                    {
                        // A dye is applied on top of the previous decoration when it has one,
                        // otherwise on top of the default decoration, and the result is returned
                        // without a class or variant.
                        var temporaryDeco = previousDeco.HasDecoration ? previousDeco : Decoration.GetDefault( SBConfig.Instance );
                        (dyeItem as DecorationAction).ApplyToDecoration(ref temporaryDeco,null);
                        playerClassConfig = null;
                        variantConfig = null;
                        decoration = temporaryDeco;
                        return true;
                    }
                }
            }
        }

        // On failure every out value is still set: null configs and an empty Decoration.
        playerClassConfig = null; 
        variantConfig = null; 
        decoration = new Decoration(); 
        return false;
    }

    /// <summary>
    /// The item's own text wins; otherwise a variant unlock gives the plane variant name, returned
    /// as is, and a key item gives the name of the dungeon in its DungeonAction. If all of these
    /// are empty, the raw item id is the name, so the result is never empty for a non-empty id.
    /// </summary>
    private string GuessItemName(string itemId)
    {
        string name = TextMachine.GetItemName(itemId);
        if (string.IsNullOrEmpty(name))
        {
            if (itemId.Contains("variant") || itemId.Contains("playerclass"))
            {
                var itemConfig = SBConfig.Instance.GetItemConfig(itemId);

                if (itemConfig != null && itemConfig.BoundActionCount>0)
                {
                    var unlock = itemConfig.boundActions.FirstOrDefault(it=>it is UnlockAction);
                    if (unlock!=null)
                    {
                        PlayerClassConfig playerClassConfig;
                        VariantConfig variantConfig;
                        if (SBConfig.Instance.TryToFindPlaneVariantThatUnlocksWith((unlock as UnlockAction).item_id,out playerClassConfig,out variantConfig))
                        {
                            return TextMachine.GetPlaneVariantName(playerClassConfig.id,variantConfig.id);
                        }
                    }
                }
            }
            // Matches any id containing "key", not only the "key_" prefix used for tags.
            if (itemId.Contains("key"))
            {
                var itemConfig = SBConfig.Instance.GetItemConfig(itemId);
                
                if (itemConfig != null && itemConfig.BoundActionCount>0)
                {
                    var dungeon = itemConfig.boundActions.FirstOrDefault(it=>it is DungeonAction);
                    if (dungeon!=null)
                    {
                        name = TextMachine.GetDungeonNameOrNull((dungeon as DungeonAction).type);
                    }
                }
            }
        }
        if (string.IsNullOrEmpty(name))
        {
            name = itemId;
        }
        return name;
    }

    /// <summary>
    /// Same order as GuessItemName but only the variant flavor text is tried; the fallback is an
    /// empty string rather than the item id.
    /// </summary>
    private string GuessItemDesc(string itemId)
    {
        string desc = TextMachine.GetItemDescription(itemId);
        if (string.IsNullOrEmpty(desc))
        {
            if (itemId.Contains("variant") || itemId.Contains("playerclass"))
            {
                var itemConfig = SBConfig.Instance.GetItemConfig(itemId);

                if (itemConfig != null && itemConfig.BoundActionCount>0)
                {
                    var unlock = itemConfig.boundActions.FirstOrDefault(it=>it is UnlockAction);
                    if (unlock!=null)
                    {
                        PlayerClassConfig playerClassConfig;
                        VariantConfig variantConfig;
                        if (SBConfig.Instance.TryToFindPlaneVariantThatUnlocksWith((unlock as UnlockAction).item_id,out playerClassConfig,out variantConfig))
                        {
                            return TextMachine.GetPlaneVariantFlavor(playerClassConfig.id,variantConfig.id);
                        }
                    }
                }
            }
        }
        if (string.IsNullOrEmpty(desc))
        {
            desc = string.Empty;
        }
        return desc;
    }


	/// <summary>
	/// The first occurrence of a string is accepted and each later one is logged; for example ids
	/// a, b, a, a give two errors for "a". Null strings are counted like any other value, so two
	/// nulls are reported as a duplicate.
	/// </summary>
	private void CheckDuplicateString<T>(IEnumerable<T> list, Func<T,string> funString, string info )
	{
		HashSet<string> ids=new HashSet<string>();
		foreach( T it in list)
		{
			string str=funString(it);
			if (!ids.Contains(str))
			{
				ids.Add(str);
			}
			else
			{
				Jot.Error("duplicate string",str,info);
			}
		}
	}

    public void Update()
    {
 		// Update does nothing until Init has marked the manager ready.
 		if (!ready) return;
 		// Only instances initialised with store updates enabled regenerate shelves; others keep
 		// whatever UpdateStoreContent gave them.
 		if (!runStoreUpdates) return;

		// Throttled on real time since startup; for example with an updatePeriod of 5, a last run
		// at 10 and now 13 nothing happens, while at 15.2 the store runs and 15.2 becomes the new
		// last run time.
		float tNow = Time.realtimeSinceStartup;
		if ((tNow-lastUpdateTime)<env.config.updatePeriod)
			return;
        lastUpdateTime=tNow;

		UpdateStore();
    }

    /// <summary>
    /// Runs the store algorithms with the current Unix time, then trims the recently removed list
    /// by the global grace timeout.
    /// </summary>
    private void UpdateStore()
    {
        using (AnomalyScript.Detector.Block("UpdateStore"))
        {
            StoreAlgorithms.UpdateStores(env, StoreAlgorithms.UnixTimestamp());
            StoreAlgorithms.RemoveRecentlyRemoved(env, SBConfig.Instance.GetGlobalConfig().storeKeepRemovedGraceTimeout);
        }
    }

    /// <summary>
    /// Direct access to the environment for code outside this class.
    /// </summary>
    public StoreEnv _env { get { return env; } }

    /// <summary>
    /// Returns a new list, empty when Init has not run; callers may change the list but the shelves
    /// in it are the same objects held in env.shelves.
    /// </summary>
    public List<StoreShelve> GetShelvesOfStore(string storeId)
    {
        if (env==null || env.shelves==null)
        {
            return new List<StoreShelve>();
        }
        return env.shelves.Values.Where(it=>it.store_id==storeId).ToList();
    }

	/// <summary>
	/// Remove current saved store
	/// </summary>
	public void RemoveStoreContent(string storeId) 
	{
        // Every shelf of the store has its items moved into the recently removed list before the
        // list is cleared, so purchases of those items can still pass WasProductAvailableRecently
        // for the grace timeout.
        foreach (KeyValuePair<string,StoreShelve> pair in env.shelves.Where(it=>it.Value.store_id==storeId))
        {
            if (pair.Value.items!=null)
            {
                foreach( var item in pair.Value.items )
                {
                    StoreAlgorithms.KeepRecentlyRemoved( env, pair.Value, item );
                }
                pair.Value.items.Clear();
            }
            // The stored data for the shelf is dropped, but the shelf itself stays in env.shelves
            // with no items until it is overwritten.
            env.storage.Remove(pair.Key);
        }
		// Lets the next Update run the store at once instead of waiting a full period.
		lastUpdateTime = float.MinValue;
	}

	/// <summary>
	/// Replace current saved store with data received from server.
	/// </summary>
	public void UpdateStoreContent(string storeId, List<StoreShelve> shelves)
    {
        // Old content is cleared first; shelves with the same id are then overwritten, while
        // shelves of this store missing from the new list stay, with no items.
        RemoveStoreContent( storeId );

        foreach( StoreShelve shelve in shelves )
        {
            // Keyed by shelf id, so a later shelf in the list with the same id replaces an earlier
            // one.
            env.shelves[shelve.id]=shelve;
        }

		if (OnStoreContentUpdate!=null)
		{
			OnStoreContentUpdate(storeId);
		}
    }

    /// <summary>
    /// Return true if the player might have seen the price/amount a few seconds ago but it has become unavailable just now.
    /// </summary>
    public bool WasProductAvailableRecently(string storeId, string sectionId, string productId, string priceId, out StorePriceTag price, out int discount, bool checkAmount=false, bool checkExpire=false, int timestampNow=0)
    {
        // Out values are cleared first so every false return leaves a null price and zero
        // discount.
        price = null;
        discount = 0;

        if (env == null || env.recentlyRemoveItems == null)
        {
            return false;
        }

        // An entry counts when its remove_time is later than now minus the grace timeout; with a
        // timeout of 10 at time 100, an item removed at 95 counts and one removed at 85 does not.
        // This uses Time.time, so remove_time has to be recorded on that clock.
        var tSinceRemoved = Time.time - SBConfig.Instance.GetGlobalConfig().storeKeepRemovedGraceTimeout;
        foreach( var it in env.recentlyRemoveItems )
        {
            if (tSinceRemoved < it.remove_time && it.section_id==sectionId && it.store_id==storeId && it.item.product==productId)
            {
                // The price comes from the current product config, not from the removed item, so a
                // price id dropped from the config makes the entry fail while later entries are
                // still tried.
                var product = env.config.GetProduct(productId);
                if (product==null)
                {
                    continue;
                }

                foreach( var tag in product.EnumPriceTags() )
                {
                    if (tag.id==priceId)
                    {
                        discount = it.item.discount;
                        price = tag;
                        return true;
                    }
                }

            }
        }
        return false;
    }

    /// <summary>
    /// The shelf is checked first; the recently removed list is only consulted when the product is
    /// not available now. A false result resets price and discount.
    /// </summary>
    public bool IsProductAvailable(string storeId, string sectionId, string productId, string priceId, out StorePriceTag price, out int discount, bool checkAmount=false, bool checkExpire=false, int timestampNow=0)
    {
        if (IsProductAvailableNow(storeId,sectionId,productId,priceId,out price, out discount,checkAmount,checkExpire,timestampNow))
        {
            return true;
        }
        if (WasProductAvailableRecently(storeId,sectionId,productId,priceId,out price, out discount,checkAmount,checkExpire,timestampNow))
        {
            return true;
        }
        price = null;
        discount = 0;
        return false;
    }

    /// <summary>
    /// Only the first shelf matching store and section is searched, and only the first item with
    /// that product id on it.
    /// </summary>
    public bool IsProductAvailableNow(string storeId, string sectionId, string productId, string priceId, out StorePriceTag price, out int discount, bool checkAmount=false, bool checkExpire=false, int timestampNow=0)
    {
        price = null;
        discount = 0;

        if (env==null || env.shelves==null)
        {
            return false;
        }

        var shelve = env.shelves.Values.FirstOrDefault(it=>it.store_id==storeId && it.section_id==sectionId);
        if (shelve==null || shelve.items==null)
        {
            return false;
        }

        var shelveItem = shelve.items.FirstOrDefault(it=>it.product==productId);
        if (shelveItem==null)
        {
            return false;
        }
        // The discount is written before the checks below, so a false return can leave it set;
        // IsProductAvailable resets it on failure.
        discount = shelveItem.discount;

        var product = env.config.GetProduct(shelveItem.product);
        if (product==null)
        {
            return false;
        }
            
        // Amount is checked only when asked and only for items with a limited amount; an amount of
        // zero or less means sold out.
        if (checkAmount && shelveItem.has_limited_amount && shelveItem.amount<=0)
        {
            return false;
        }
        // An expires_timestamp of zero or less means no expiry; otherwise the item is gone at that
        // second, so with timestampNow 1000 an item expiring at 1000 is unavailable.
        if (checkExpire && shelveItem.expires_timestamp>0 && shelveItem.expires_timestamp<=timestampNow)
        {
            return false;
        }
            
        price = product.EnumPriceTags().FirstOrDefault(it=>it.id==priceId);
        if (price==null)
        {
            // this product does not have a price tag with this id? Must have changed recently and/or be outdated!
            return false;
        }
     
        return true;
    }

    /// <summary>
    /// Ordered by the checks in IsProductBuyable; INVALID_PRODUCT comes only from an item without a
    /// config in the contained items count.
    /// </summary>
    public enum BuyableResult
    {
        OK,                 // can be bought
        LIMIT_EXCEEDED,     // max_per_account exceeded
        NO_INVENTORY_SPACE, // items dont fit in inventories
        INVALID_PRODUCT
    }
    /// <summary>
    /// The space check runs before the account limits and the first failing check decides the
    /// result. Each contained item needs one free cargo slot across the plane's standard inventory
    /// and the player's storage; for example three items with one free slot in each give 2 &lt; 3
    /// and NO_INVENTORY_SPACE. Limits compare the owned count with max_per_account using &gt;=, so
    /// with a limit of 1 owning one is already LIMIT_EXCEEDED.
    /// </summary>
    public BuyableResult IsProductBuyable(string productId, PlayerRecord playerRecord, bool logFails)
    {
        StoreProduct product = env.config.GetProduct(productId);

        //  space in inventories for items
        int numItems = (product.items==null) ? 0 : product.items.Length;
        if (numItems>0)
        {
            int freeSpaceInInventories = 0;
            // A missing plane record or inventory adds no free space rather than failing.
            freeSpaceInInventories += (playerRecord.currentPlaneRecord == null || playerRecord.currentPlaneRecord.stdInv==null) ? 0 : playerRecord.currentPlaneRecord.stdInv.CargoFreeSpace;
            freeSpaceInInventories += (playerRecord.playerData == null || playerRecord.playerData.storageInv==null) ? 0 : playerRecord.playerData.storageInv.CargoFreeSpace;
            if (freeSpaceInInventories<numItems)
            {
                if (logFails) Jot.Msg("store","no inventory space for",numItems,"items from",productId,"for player",playerRecord.accountId);
                return BuyableResult.NO_INVENTORY_SPACE;
            }
        }

        //  max_per_account limit (using onlyTemporary=false and includeNotStored=true)
        if (product.max_per_account>0)
        {
            // account item
            if (product.account_items!=null && product.max_per_account_count_account_items)
            {
                // Every account item is counted on its own and any single one reaching the limit
                // blocks the purchase.
                foreach( var it in product.account_items)
                {
                    var amount=Persist.CountAccountInventoryItems(playerRecord,it);
                    if (amount>=product.max_per_account)
                    {
                        if (logFails) Jot.Msg("store","max_per_account limit",product.max_per_account,"exceeded with",amount,"for account_item",it,"from",productId,"for player",playerRecord.accountId);
                        return BuyableResult.LIMIT_EXCEEDED;
                    }
                }
            }
            // The limiting account item is checked whenever it is set, independent of the count
            // flags.
            if (!string.IsNullOrEmpty(product.max_per_account_limiting_account_item))
            {
                var amount=Persist.CountAccountInventoryItems(playerRecord,product.max_per_account_limiting_account_item);
                if (amount>=product.max_per_account)
                {
                    if (logFails) Jot.Msg("store","max_per_account limit",product.max_per_account,"exceeded with",amount,"for account_item",product.max_per_account_limiting_account_item,"from",productId,"for player",playerRecord.accountId);
                    return BuyableResult.LIMIT_EXCEEDED;
                }
            }

            // unlocks
            if (product.unlocks != null && product.max_per_account_count_unlocks)
            {
                foreach( var it in product.unlocks)
                {
                    var amount = Persist.CountUnlocks(playerRecord,it);
                    if (amount>=product.max_per_account)
                    {
                        if (logFails) Jot.Msg("store","max_per_account limit",product.max_per_account,"exceeded with",amount,"for unlock",it,"from",productId,"for player",playerRecord.accountId);
                        return BuyableResult.LIMIT_EXCEEDED;
                    }
                }
            }

            // contained items 
            if (product.items!=null && product.max_per_account_count_items)
            {
                foreach( var it in product.items)
                {
                    // Items without a config only fail here, when item counting is enabled; the
                    // space check above counts them as needing room too.
                    var itemConfig = SBConfig.Instance.GetItemConfig(it);
                    if (itemConfig==null)
                    {
                        if (logFails) Jot.Msg("store","invalid contained item for itemDefId",it,"from",productId,"for player",playerRecord.accountId);
                        return BuyableResult.INVALID_PRODUCT;
                    }

                    // channel can be wrong here, taking a wild guess that the default one works best, included items without slot might be somewhere in defaults that make more sense?
                    var amount=Persist.CountItemDefId(playerRecord, it, true, true);
                    if (amount>=product.max_per_account)
                    {
                        if (logFails) Jot.Msg("store","max_per_account limit",product.max_per_account,"exceeded with",amount,"for itemDefId",it,"from",productId,"for player",playerRecord.accountId);
                        return BuyableResult.LIMIT_EXCEEDED;
                    }
                }
            }
        }

        return BuyableResult.OK;
    }

    /// <summary>
    /// Gives the product on the server: its account items and unlocks to the account, its items
    /// to the plane's cargo (else the storage), its currencies, its actions on the player's unit;
    /// then tells the client, which shows the same.
    /// </summary>
    public void GiveProductServer(PlayerRecord playerRecord, PlaneRecord planeRecord, string storeId, string sectionId, string productId, string reason, string transactionUuid, string postPurchaseAction)
    {
        // Must run on the server; the cast below relies on the game being a GameServer.
        game.AssertServer();
        GameServer server = (GameServer)game;
        StoreProduct product = env.config.GetProduct(productId);
        // The peer id is the target of the client notification at the end.
        Copper.PeerId playerId = playerRecord.peerId;

        if (product.account_items!=null)
        {
            foreach( var it in product.account_items )
            {
                server.GiveAccountInventoryItem(playerRecord,playerId,it,reason);
            }
        }
        if (product.unlocks!=null)
        {
            foreach( var it in product.unlocks )
            {
                server.UnlockItemId(playerRecord,playerId,it);
            }
        }
        if (product.items!=null)
        {
            foreach( var it in product.items )
            {
                // Each granted item gets a new inventory id from the game's persistence; one
                // InventoryItem is created per entry, so repeated entries give several items.
                var item = new InventoryItem(InventoryId.Create(game.Persist.GenerateItemId()), SBConfig.Instance.GetItemConfig(it));
                server.GiveItemToCargo(playerRecord,planeRecord,item);
            }
        }
        if (product.currencies!=null)
        {
            foreach( var it in product.currencies )
            {
                // Currency amounts are added to the player data with IncCurrency, one call per
                // currency entry.
                playerRecord.playerData.IncCurrency(it.id,it.amount);
            }
        }
        if (product.actions!=null)
        {
            // Actions need the player's entity to be a UnitScript; they are performed as
            // consumable actions in slot 0 on that unit.
            UnitScript unit = playerRecord.entity as UnitScript;
            foreach( var action in product.actions )
            {
                action.Perform(unit,EquipmentSlot.ConsumableAction,0,unit.shortId);
            }
        }
        Jot.Msg("store","gave",productId,"to",playerRecord.accountId,"for",reason,transactionUuid);
        // The plane's character id is sent when there is a plane record, otherwise null, together
        // with the store, section and product ids.
        game.LocalPeer.SendToPeer(playerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientNotificationGiveProduct(playerRecord.accountId, planeRecord==null ? null : planeRecord.characterId, storeId, sectionId, productId));
    }

    /// <summary>
    /// Used as the id generator for local previews; the "tmp:" prefix plus a new GUID gives each
    /// preview entry its own id.
    /// </summary>
    string GenerateTmpItemId()
    {
        return "tmp:" +  Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Handle loot on client
    /// </summary>
    public void GiveProductClient(PlayerRecord playerRecord, PlaneRecord planeRecord, string storeId, string sectionId, string productId)
    {
        // Must run on the client; changes here are local previews made to the player record.
        game.AssertClient();
        // we simulate everything needed for the preview!

        // account item & unlocks
        StoreProduct product = env.config.GetProduct(productId);

        //## Account items, unlocks, add the items to UI for preview
        if (product.account_items!=null)
        {
            foreach( var it in product.account_items )
            {
                // Account items and unlocks go through the same helper, unlocks with the "unlock"
                // argument, and each new entry takes an id from GenerateTmpItemId.
                Persist.GiveAccountInventoryItemHelper(playerRecord,it,null,"local account_item preview",GenerateTmpItemId);
            }
        }
        if (product.unlocks!=null)
        {
            foreach( var it in product.unlocks )
            {
                Persist.GiveAccountInventoryItemHelper(playerRecord,it,"unlock","local unlock preview",GenerateTmpItemId);
            }
        }

        //## Items
        if (product.items!=null)
        {
        }

        //## Currencies
        if (product.currencies!=null)
        {
        }

        //## Actions 
        if (product.actions!=null)
        {
            // The same actions as on the server are performed locally on the player's unit.
            UnitScript unit = playerRecord.entity as UnitScript;
            foreach( var action in product.actions )
            {
                action.Perform(unit,EquipmentSlot.ConsumableAction,0,unit.shortId);
            }
        }
    }

    /// <summary>
    /// Appends up to three parts: an escalating price notice, a discount line, and the effective
    /// price colored against the player's currencies. The escalating notice needs a positive
    /// effective discount as well as an escalating price tag.
    /// </summary>
    public static void AppendExtendedPriceToStringBuilder(
        StringBuilder sb,
        PlayerRecord playerRecord,
        StorePriceTag priceTag,
        int discount,
        bool showEscalatingPriceInfos = true,
        bool showDiscount = true
    	)
    {
		int firstSubCount=0;
        int effectiveDiscount=0; 
		var effectiveTag = StoreManager.CalculateEffectivePriceTag(playerRecord.playerData,priceTag,discount,ref firstSubCount, ref effectiveDiscount);

		if (showEscalatingPriceInfos && priceTag.IsEscalatingPrice && effectiveDiscount>0)
		{
			// The ordinal shown is the count of matching items already owned plus one; with two
			// owned it asks for the third, and the "already own" part follows only when the count
			// is above zero.
			sb.AppendFormat(TextMachine.GetStore("product_popup_price_change"),TextMachine.GetNth(firstSubCount+1));
			if (firstSubCount>0)
			{
				sb.AppendFormat(TextMachine.GetStore("product_popup_already_own"),firstSubCount);
			}
			sb.AppendLine();
		}
		if (showDiscount && effectiveDiscount>0)
		{									
			sb.Append(TextMachine.FormatSafe(TextMachine.GetStore("product_popup_off"),effectiveDiscount,priceTag.price.amount));
		}

		// The player's currencies are copied into the shared static dictionary so the price can be
		// compared against them; every call overwrites its content.
		ObscuredDictionaryPlus.AssignDictionary(playerRecord.playerData.currencies, s_tmpCurrencies);
		AppendCurrenciesToStringBuilder(effectiveTag,sb,compareCurrencies:s_tmpCurrencies,showEmpty:false);
    }

    /// <summary>
    /// Shared scratch dictionary reused by AppendExtendedPriceToStringBuilder instead of allocating
    /// one per call.
    /// </summary>
    public static Dictionary<string,int> s_tmpCurrencies = new Dictionary<string,int>(2);
    /// <summary>
    /// Iterates the configured currencies in config order, not the dictionary, so currencies
    /// missing from the config are never shown. Missing amounts count as 0, hidden currencies are
    /// skipped, and zero amounts are skipped when showEmpty is false. Each entry is a sprite icon,
    /// the amount and the delimiter, including after the last one.
    /// </summary>
    public static void AppendCurrenciesToStringBuilder(
        Dictionary<string,int> currencies,
        StringBuilder sb,
        string delimiter = "\n", 
        Dictionary<string,int> compareCurrencies = null,
        string hexColorTooLess = "ff0000",
        string hexColorEnough = "ffffff",
        bool showEmpty=true
        )
    {
        if (sb == null)
            return;
        if (SBConfig.Instance == null || SBConfig.Instance.storeConfig == null || SBConfig.Instance.storeConfig.currencies == null)
            return;

        foreach (StoreCurrency currency in SBConfig.Instance.storeConfig.currencies)
        {
            int value=0;
            if (currencies!=null)
            {
                currencies.TryGetValue(currency.id,out value);
            }
            if (currency.hidden)
            {
                continue;
            }
            if (!showEmpty && value==0)
            {
                continue;
            }
            sb.Append("<voffset=-4><size=+8><sprite=\"textIconAtlas\" name=\"currency_");
            sb.Append(currency.id);
            sb.Append("\"></size></voffset> ");
            int value2=0;
            bool hasCompareCurrency=false;
            var hexColor=hexColorEnough;
            if (compareCurrencies!=null)
            {
                compareCurrencies.TryGetValue(currency.id,out value2);
                hasCompareCurrency=true;
                // With a comparison dictionary the amount turns red when the compared value is
                // lower; for example a price of 50 with 30 owned is red, with 50 owned white.
                hexColor = (value2>=value) ? hexColorEnough : hexColorTooLess;
            }
            if (hasCompareCurrency)
            {
                sb.AppendFormat("<color=#{0}>",hexColor);
            }
            sb.Append(value);
            if (hasCompareCurrency)
            {
                sb.Append("</color>");
            }
            sb.Append(delimiter);
        }
    }

    /// <summary>
    /// Read the current amounts for multiple items, then calculate the effective price with sub amounts and discounts applied.
    /// </summary>
    public static Dictionary<string,int> CalculateEffectivePriceTag(PlayerData playerData, StorePriceTag priceTag, int discount, ref int firstSubCount, ref int effectiveDiscount)
    {
        // The result holds one entry, keyed by the price's currency, with the amount after sub
        // counts and discount.
        Dictionary<string,int> effectivePriceTag = new Dictionary<string,int>();

        StorePrice price = priceTag.price;
        int countItems=0;

        // Get count amount for all currencies we want to test!
        if (!string.IsNullOrEmpty(price.amount_sub_item_tag)) 
        {
            // Counts the player's items carrying the sub item tag; with no tag the count stays 0.
            countItems = playerData.CountNonStandartItems(price.amount_sub_item_tag);
        }

        // firstSubCount is written only for a non-zero count, so the caller's initial value is
        // kept otherwise.
        if (countItems != 0)
            firstSubCount = countItems;

        int amount = price.GetAmountWithSubAndDiscount(countItems,discount); 
        effectivePriceTag[price.currency] = amount;
        // The discount is recomputed as a rounded percentage of the base amount; a base of 200 and
        // an effective amount of 150 give 100 - 75 = 25.
        effectiveDiscount = 100 - Mathf.RoundToInt((float)amount * 100 / price.amount);

        return effectivePriceTag;
    }
      
    /// <summary>
    /// Every currency in the tag must be covered, and the first shortfall returns false; an empty
    /// tag is always affordable.
    /// </summary>
    public static bool HasEnoughCurrency(PlayerRecord playerRecord, Dictionary<string,int> effectivPriceTag)
    {
        foreach( var it in effectivPriceTag )
        {
            var currency = playerRecord.playerData.GetCurrency(it.Key);
            if (currency<it.Value)
            {
                return false;
            }
        }
        return true;
    }
}
