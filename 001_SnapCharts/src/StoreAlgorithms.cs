/*
 * Keeps store shelves stocked from a store config. UpdateStores walks every store and section
 * pair, finds or creates the shelf under a versioned key, and passes it to UpdateStoreShelve. That
 * method picks a filler through SelectFiller, empties the shelf when the current filler ends or is
 * outranked, drops expired or sold-out items, and refills the shelf through PickAndAddProducts.
 * Items taken off a shelf are logged in env.recentlyRemoveItems with a Time.time stamp, and
 * RemoveRecentlyRemoved later trims that list. When a shelf changed and storage exists, it is
 * saved asynchronously and the loaded result replaces the entry in env.shelves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VeldeNia.Common;

public static class StoreAlgorithms
{
    /// <summary>
    /// Returns seconds since the Unix epoch, truncated to int. Filler end times and product expiry
    /// below are compared in this unit.
    /// </summary>
    public static int UnixTimestamp()
    {
        return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1,0,0,0)).TotalSeconds;
    }

    public static string CalcShelveKey(string version, StoreStore store, StoreSection section)
    {
        return CalcShelveKey(version, store.id, section.id);
    }

    /// <summary>
    /// Joins the three parts with dots, so version "1", store "a" and section "b" give "1.a.b". The
    /// same key indexes both env.shelves and env.storage.
    /// </summary>
    public static string CalcShelveKey(string version, string store_id, string section_id)
    {
        return string.Format("{0}.{1}.{2}",version,store_id,section_id);
    }

    /// <summary>
    /// Lazily yields each store paired with each of its sections. A null stores array or a null
    /// sections array is skipped instead of throwing, so an empty config yields nothing.
    /// </summary>
    public static IEnumerable<Tup<StoreStore,StoreSection>> EnumSections(StoreConfig config)
    {
        if ( config.stores != null )
        {
            foreach ( StoreStore store in config.stores )
            {
                if ( store.sections != null )
                {
                    foreach ( StoreSection section in store.sections )
                    {
                        yield return new Tup<StoreStore,StoreSection>(store, section);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A shelf is created the first time its key is seen and stored in env.shelves before the
    /// update, so later calls find the same instance. Storage is optional and stays null when
    /// env.storage is null or has no entry for the key.
    /// </summary>
    public static void UpdateStores(StoreEnv env, int timestamp)
    {
        foreach ( Tup<StoreStore,StoreSection> tup in EnumSections(env.config) )
        {
            StoreStore store = tup.Item1;
            StoreSection section = tup.Item2;

            StoreShelve shelf = null;
            string shelve_key = CalcShelveKey("1", store, section);
            env.shelves.TryGetValue(shelve_key, out shelf);
            if ( shelf == null )
            {
                shelf = new StoreShelve()
                {
                    store_id     = store.id,
                    section_id   = section.id
                };
                env.shelves[shelve_key] = shelf;
            }
            RevisionedStoredData<StoreShelve> storage = null;
            if ( env.storage != null )
            {
                env.storage.TryGetValue(shelve_key,out storage);
            }
            UpdateStoreShelve(env, shelf, section, timestamp, storage);
        }
    }

    /// <summary>
    /// Returns null when there is no selection, or when no filler both matches and can be active at
    /// timestamp. An active non-random filler beats every random one, and the highest priority
    /// wins; First after a descending sort takes the earlier one on ties. Otherwise a random filler
    /// is drawn among those sharing the top priority. One whose id differs from the avoided id is
    /// preferred, but the avoided one is still returned if it is the only candidate.
    /// </summary>
    public static StoreFiller SelectFiller(StoreFiller[] fillers, StoreSelection filler_selection, int timestamp, string filler_id_to_avoid_if_possible)
    {
        if ( filler_selection == null )
        {
            return null;
        }

        IEnumerable<StoreFiller> active_fillers = fillers
            .Where(it => filler_selection.Matches(it.id,it.tags) )
            .Where(it => it.CanBeActive(timestamp));                

        IEnumerable<StoreFiller> active_non_random_fillers = active_fillers.Where(it => it.is_random_filler == false);
        IEnumerable<StoreFiller> active_random_fillers     = active_fillers.Where(it => it.is_random_filler == true);
        
        if ( active_non_random_fillers.Any() )
        {
            return active_non_random_fillers.OrderByDescending(it => it.priority).First();
        }
        else if ( active_random_fillers.Any() == false )
        {
            return null;
        }            
        
        // With random priorities 2, 5 and 5, the max is 5, so only the two priority-5 fillers stay
        // in the draw.
        int highestRandomPrio = active_random_fillers.Max(it => it.priority);
        IEnumerable<StoreFiller> highest_prio_random_fillers = active_random_fillers.Where(it => it.priority >= highestRandomPrio);
        
        if ( highest_prio_random_fillers.Any() == false )
        {
            return null;
        }
        // choose a random filler
        if ( filler_id_to_avoid_if_possible == null )
        {
            return RandomPlus.Choose(highest_prio_random_fillers.ToArray());
        }
        
        IEnumerable<StoreFiller> the_other_random_fillers = highest_prio_random_fillers.Where(it => it.id != filler_id_to_avoid_if_possible);
        if ( the_other_random_fillers.Any() )
        {
            return RandomPlus.Choose(the_other_random_fillers.ToArray());
        }
        else
        {
            return RandomPlus.Choose(highest_prio_random_fillers.ToArray());
        }
    }

    /// <summary>
    /// The order matters. The filler decision comes first, then the shelf is cleared if needed, the
    /// new filler is stamped, and expired items are pruned. Only after that is the free space
    /// computed and refilled. The current filler id is passed to SelectFiller as the id to avoid.
    /// </summary>
    public static void UpdateStoreShelve(StoreEnv env,StoreShelve shelve, StoreSection section, int timestamp, RevisionedStoredData<StoreShelve> storage)
    {
        StoreFiller selected_filler = section.filler_selection == null ? null : SelectFiller(env.config.fillers,section.filler_selection,timestamp,shelve.active_filler);
        // Without a filler selection, both lookups are skipped. The shelf is then treated as
        // having no filler and falls through to the section's own product selection below.
        StoreFiller cur_filler = section.filler_selection == null ? null :  env.config.fillers.FirstOrDefault( it => it.id==shelve.active_filler );

        bool lazyClearCurFiller = false;
        StoreFiller new_filler = null;
        bool have_removed_products = false;
        bool have_activated_new_filler = false;
        // A random filler ends when its end timestamp is reached, and a non-random one ends once
        // CanBeActive returns false. Either way the shelf must be emptied, and that step is
        // deferred to lazyClearCurFiller.
        if ( cur_filler != null )
        {
            if ( cur_filler!=null && cur_filler.is_random_filler && shelve.filler_end_timestamp <= timestamp )
            {
                Jot.Msg("store","cleanup random filler",cur_filler.id,"for shelve section",shelve.id);
                lazyClearCurFiller = true;
                cur_filler = null;
            }

            if ( cur_filler!=null && cur_filler.is_random_filler==false && cur_filler.CanBeActive(timestamp)==false )
            {
                Jot.Msg("store","cleanup random filler",cur_filler.id,"for shelve section",shelve.id);
                lazyClearCurFiller = true;
                cur_filler = null;
            }
        }

        // A selected filler replaces the current one only when there is none, or when it has
        // strictly higher priority. A different filler with equal priority leaves the current one
        // in place.
        if ( selected_filler != null )
        {
            if ( cur_filler == null )
            {
                Jot.Msg("store","no filler so we add a new filler",selected_filler.id,"for shelve section",shelve.id);
                new_filler = selected_filler;
                lazyClearCurFiller = true;
            }
            else if ( selected_filler.id != cur_filler.id && selected_filler.priority > cur_filler.priority )
            {
                Jot.Msg("store","higher prio filler",selected_filler.id,"for shelve section",shelve.id);
                new_filler = selected_filler;
                lazyClearCurFiller = true;
            }
        }

        // Each removed item is recorded before the list is cleared, so recentlyRemoveItems still
        // holds it.
        if ( lazyClearCurFiller )
        {
            Jot.Msg("store","removing all items from shelve",shelve.id);
            if (shelve.items != null)
            {
                foreach ( StoreShelveItem item in shelve.items )
                {
                    KeepRecentlyRemoved(env,shelve,item);
                }
            }
            
            if ( shelve.items != null )
            {
                shelve.items.Clear();
            }
            have_removed_products = true;
        }

        if ( new_filler != null )
        {
            Jot.Msg("store","activate new filler",new_filler.id,"from shelve",shelve.id);
            shelve.active_filler = new_filler.id;            
            // For example, a filler activated at 1000 with a Duration of 3600 gets an end of 4600.
            // That is the value checked above for random fillers on later updates.
            shelve.filler_end_timestamp = timestamp + new_filler.Duration;
            have_activated_new_filler = true;
        }

        if ( shelve.items == null )
        {
            shelve.items = new List<StoreShelveItem>();
        }
        
        // remove any product whose time is over
        for ( int i=0; i<shelve.items.Count; i++ )
        {
            StoreShelveItem item = shelve.items[i];
            if ( (item.CanExpire && item.expires_timestamp <= timestamp ) || (item.has_limited_amount && item.amount <= 0) )
            {
                Jot.Msg("store","remove out of date or empty product",item.product,"in shelve",shelve.id);
                KeepRecentlyRemoved(env,shelve,item);
                shelve.items.RemoveAt(i);
                i--;
                have_removed_products = true;
            }
        }

        // For example, a MaxProductCount of 6 with 4 items left gives 2 to add. A continuing
        // filler refills only when is_filling_up_overtime is set, while a freshly activated one
        // always fills.
        StoreFiller active_filler = new_filler==null ? cur_filler : new_filler;
        if ( active_filler != null )
        {
            // are we allowed to add more products?
            int num_new_products = section.MaxProductCount - shelve.items.Count;
            if ( num_new_products >0 )
            {
                if ( have_activated_new_filler || active_filler.is_filling_up_overtime )
                {
                    bool addedProducts = PickAndAddProducts(shelve,section,active_filler.product_selection,env.config.products,num_new_products,timestamp,active_filler.product_settings, String.Format("active filler {1} in section {0}",section.id,active_filler.id));
                    if ( addedProducts )
                    {
                        have_removed_products = true;
                    }
                }
            }
        }
        else if ( section.product_selection != null )
        {
            int num_new_products = section.MaxProductCount - shelve.items.Count;
            if ( num_new_products >0 )
            {
                if ( PickAndAddProducts(shelve,section,section.product_selection,env.config.products,num_new_products,timestamp,section.product_settings, String.Format("product selection in section {0}",section.id)) )
                {
                    have_removed_products = true;
                }
            }
        }

        // have_removed_products is also set when products are added, so any change triggers a
        // save. On success, the loaded shelf replaces the entry in env.shelves keyed by shelve.id.
        // A faulted task is logged and the in-memory shelf is kept.
        if ( have_removed_products && storage != null )
        {
            UTask<StoreShelve> task = storage.SaveAndLoad(shelve);
            task.OnComplete += (_) =>
            {
                if ( task.IsFaulted )
                {
                    Jot.Error(task.Fault);
                }
                else
                {
                    env.shelves[shelve.id] = task.Result;
                }
            };
        }        
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries that are still unchecked. Entries removed
    /// more than timeout seconds before the current Time.time are dropped.
    /// </summary>
    public static void RemoveRecentlyRemoved(StoreEnv env, float timeout)
    {
        float mintime = Time.time - timeout;
        for ( int i=env.recentlyRemoveItems.Count-1; i>=0; i-- )
        {
            if ( env.recentlyRemoveItems[i].remove_time < mintime )
            {
                env.recentlyRemoveItems.RemoveAt(i);
            }
        }
    }

    public static void KeepRecentlyRemoved(StoreEnv env, StoreShelve shelve, StoreShelveItem item)
    {
        // Entries are stamped with Time.time, the same clock RemoveRecentlyRemoved compares
        // against, not the Unix timestamp used for shelves.
        env.recentlyRemoveItems.Add(new StoreRemovedShelveItem(){item=item, remove_time=Time.time, section_id=shelve.section_id, store_id=shelve.store_id});
    }

    /// <summary>
    /// A null or disabled product is never shown. A pre-release product is shown only when
    /// pre-release content is being shown.
    /// </summary>
    static bool IsProductEnabled( StoreProduct product, bool isShowingPreRelease )
    {
        return ( product != null && product.disabled == false && ( !product.preRelease || isShowingPreRelease ) );
    }
    
    
    /// <summary>
    /// Candidates are products not already on the shelf by id, enabled, and matching the selection.
    /// They are shuffled, and the first min(productCount, candidates) are added, so every added
    /// product is distinct. The settings give amount, limit, discount and expiry. An expires_after
    /// of 0 or less leaves expires_timestamp at 0; otherwise 1000 plus 300 gives 1300. After any
    /// addition the whole shelf is re-sorted by sort_order. Returns whether anything was added.
    /// </summary>
    static bool PickAndAddProducts(StoreShelve shelve, StoreSection section, StoreSelection selection, StoreProduct[] products, int productCount, int timestamp, StoreProductSettings product_settings, String logComment)
    {
        // keep all products that are in the selection and not already in the shelve
        // also the product must be enabled
        HashSet<string> alreadyInShelve = new HashSet<string>();
        foreach ( var item in shelve.items )
        {
            alreadyInShelve.Add(item.product);
        }

        bool isShowingPreRelease = SBConfig.IsShowingPreleaseContent();        

        List<StoreProduct> available = new List<StoreProduct>(products.Length);
        foreach ( StoreProduct product in products )
        {
            if ( alreadyInShelve.Contains(product.id)==false && IsProductEnabled(product,isShowingPreRelease) && selection.Matches(product.id,product.tags) )
            {
                available.Add(product);
            }
        }

        RandomPlus.ShuffleInPlace(available);

        bool addedProducts = false;

        for (int i=0; i<Mathf.Min(productCount,available.Count); i++)
        {
            StoreProduct product = available[i];
            Jot.Msg("store","add product",product.id,"to shelve", shelve.id, logComment);
            shelve.items.Add(new StoreShelveItem()
                {
                    amount               = product_settings==null?0:product_settings.amount,
                    has_limited_amount   = product_settings!=null && product_settings.has_limited_amount,
                    expires_timestamp    = (product_settings==null || product_settings.expires_after<=0) ? 0 : timestamp + product_settings.expires_after,
                    product              = product.id,
                    discount             = product_settings==null?0:product_settings.discount,
                    sort_order           = product.sort_order
                });
            addedProducts = true;
        }

        if ( addedProducts )
        {
            // sort them
            shelve.items.Sort(delegate(StoreShelveItem a, StoreShelveItem b)
              {
                  return Comparer<int>.Default.Compare(a.sort_order,b.sort_order);
              });
        }

        return addedProducts;
    }
}
