using System;
using System.Collections.Generic;
using System.Linq;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Catalogue data. The lookups scan the arrays linearly and return null when an id is missing; the
/// first entry wins when ids repeat.
/// </summary>
public class StoreConfig
{
	public const string version = "1";

	// manually configured data
	public StoreCurrency[]				currencies;
	public StoreProduct[]				products;
	public StoreFiller[]				fillers;
	public StoreStore[]					stores;
	public StoreCurrencyPackage[]		currency_packages;

	// when to update the shelves 
	public float updatePeriod = 10;

	#region get item

	public StoreProduct GetProduct( string id )
	{
		return products.FirstOrDefault( it => it.id == id );
	}
	
	public StoreCurrencyPackage GetCurrencyPackage( string id )
	{
		return currency_packages.FirstOrDefault( it => it.id == id );
	}

	public StoreStore GetStore( string id )
	{
		return stores.FirstOrDefault( it => it.id == id );
	}

	public StoreSection GetSection( string storeId, string sectionId )
	{
		StoreStore store = GetStore( storeId );
		// Returns null when either the store or the section is missing.
		return store == null ? null : store.sections.FirstOrDefault( it => it.id == sectionId );
	}

	#endregion
}

#region payment

#region StoreCurrencyPackage

/// <summary>
/// money is in dollars, because the price text and tracking both use "usd". payment is the key into
/// the payment server's plugin map.
/// </summary>
public class StoreCurrencyPackage
{

	public string			id;
	public int				currency_val;
	public string			currency_id;
	public float			money;
	public string			extra_text;
	public string			payment;

}
#endregion

#endregion

#region StoreFiller

public class StoreFiller
{
	public string				id;
	public int					priority;
	public List<string>			tags;
	public StoreSelection		product_selection;

	// time constraints
	public int					begin_timestamp = 0; // fill a store after a certain UTC timestamp
	public int					end_timestamp = 0; // no more filling after a certain UTC timestamp

	// special filler settings when applied
	public bool					is_random_filler;
	public int					random_duration;
	public ScheduledTime		scheduled_time;
	public bool					is_filling_up_overtime;
	public StoreProductSettings	product_settings;

	// get the duration
	//
	public int Duration
	{
		get
		{
			// A random filler uses random_duration only when it is positive. Otherwise the
			// schedule's run length decides, for example RunsFor of 2h gives 7200.
			if(is_random_filler && random_duration > 0) {
				return random_duration;
			} else if( scheduled_time != null ) {
				return (int)scheduled_time.RunsFor.TotalSeconds;
			} else {
				Jot.Warn( "no random_duration or RunsFor specified -> fallback to 1h" );
				return 60*60; // 1h
			}
		}
	}


	public bool CanBeActive( int timestamp )
	{
		// check timestamp
		if( begin_timestamp > 0 && end_timestamp > 0 ) {
			
			// check if time is in range as unixtimestamp
			if( timestamp < begin_timestamp || timestamp > end_timestamp ) {
				return false;
			}
		}

		// check if filler has scheduled time and is running at the moment
		if( scheduled_time != null ) {
			var dateTime = new DateTime( 1970,1,1,0,0,0, DateTimeKind.Utc );
			// The schedule is checked in the server's local time, not UTC, so results depend on
			// the machine's time zone.
			dateTime = dateTime.AddSeconds( timestamp ).ToLocalTime();
			
			if( !scheduled_time.IsRunningAt( dateTime ) ) {
				return false;
			}			
		}

		// valid
		return true;
	}

	public override string ToString()
	{
		return string.Format( "[id={0}]", id );
	}

}
#endregion

#region StoreProduct

public class StoreProduct 
{

	// general information
	public string					id;
	public string					name;
	public string					desc;
	public string					icon;
	public string 					iconHexColor;
	public List<string>				tags;

	// the default value
	//	of product when it is selected into a store
	public StorePrice				normal_price;

	// price tags another way of using prices
	// the keys are description tags
	public StorePriceTag[]			additional_price_tags;

	// post purchase actions
	public List<string>				postPurchaseActions;

	// store visibility
	public bool						disabled;
	public bool						preRelease;

	// standard non actionable containers contained in a product
	//	note! reward does not have a meaning implemented.. at least nothing in experiment group
	//
	public string[]					unlocks;

	[Obsolete]
	public string[]					items;

	public string[] account_items;

	public IList<IActionableConfig>	actions;

	// standard actionables contained in product 
	//
	public StoreCurrencyAmount[]	currencies;

	// client app specific stuff
	public string					banner;
	public bool						no_automatic_tags;

	// limit purchases per account
	public int						max_per_account; // if -1, it is unlimited
	public string					max_per_account_limiting_account_item; // this is the account item that limits us from taking it
	public bool						max_per_account_count_account_items;
	public bool						max_per_account_count_unlocks;
	public bool						max_per_account_count_items;

	// shelf settings
	//
	public int						sort_order;

	// preview
	//
	public string					preview_prefab_pool;
	public string					preview_prefab_name;
	public float					preview_reenable_timeout;
	public Vector3					preview_target_offset;
	public Vector3					preview_camera_offset;
	public bool						preview_fly_around_center;

	// extra preveiw
	public string					preview_extra_prefab_pool;
	public string					preview_extra_prefab_name;
	public Vector3					preview_extra_position;

	// defaults
	public float					preview_rotation_speed = 30.0f;
	public Vector3					preview_camera_direction = new Vector3(0,0,1);
	public float					preview_distance = 1.0f;
	public float					preview_clipping_area = 20.0f;
	public float					preview_plane_scale = 1.0f;

	#region information about the product

	// get the number of existing price tags
	public int PriceTagsCount 
	{
		get {
		
			int count = 0;
			if( normal_price != null ) {
				count++;
			}
			if( additional_price_tags != null ) {
				count += additional_price_tags.Length;
			}
			
			return count;
		}
	}
	
	// get human readable price tags
	public IEnumerable<StorePriceTag> EnumPriceTags()
	{

		// default is something completely different
		if( normal_price != null ) {
			// The normal price is wrapped as a tag with id "normal" and always comes first.
			yield return new StorePriceTag{ id = "normal", price = normal_price };
		}

		if( additional_price_tags != null ) {
			foreach (var price in additional_price_tags) {
				yield return price;
			}
		}

	}

	#endregion

	public override string ToString()
	{
		return string.Format( "[id={0}]", id );
	}
	
}
#endregion

#region StoreCurrencyAmount

public class StoreCurrencyAmount
{

	public string 					id;
	public int						amount;

	public override string ToString()
	{
		return string.Format( "[{0} {1}]", id, amount );
	}

}



#endregion

#region StorePriceTag

public class StorePriceTag
{
	public string									id;
	public StorePrice								price;

	#region information about the tag

	public bool IsEscalatingPrice
	{
		get {
			if(price != null && price.amount_subs != null && price.amount_subs.Length > 0) {
				return true;
			}
			return false;
		}
	}
	#endregion
}
#endregion

#region StorePrice

public class StorePrice
{
	public string					currency;
	public int						amount;

	// escalating products
	public int[]					amount_subs;		// substraction based on other stuff in the inventory
	public string					amount_sub_item_tag;// tag we look for in sub items .. if we find it we reduce the price
	
	#region information about the price
	
	/// <summary>
	/// subCount indexes amount_subs. Outside that range nothing is subtracted. The discount is a
	/// percent, rounded down by integer division after the subtraction. Example: amount 100, subs
	/// [20,10], subCount 1, discount 25 gives 90, minus 22, which is 68.
	/// </summary>
	public int GetAmountWithSubAndDiscount( int subCount, int discount )
	{
		// substraction thing .. check us against escalating amount
		int amount_sub = 0;
		if(amount_subs != null && amount_subs.Length > 0 && subCount < amount_subs.Length) {
			// The earlier check already keeps the index below Length, so this clamp only guards
			// against negative counts.
			subCount = Mathf.Clamp( subCount, 0, amount_subs.Length-1 );
			amount_sub = amount_subs[ subCount ];
		}

		int amount = this.amount;
		
		// substract one time costs
		amount -= amount_sub;
		
		// discount
		int amount_discount = 0;
		if(discount > 0) {
			amount_discount = amount * discount / 100;
		}
		
		// get amount
		return amount - amount_discount;
	}

	#endregion

}

#endregion

#region StoreCurrency

public class StoreCurrency 
{

	public 	string				id;
	public  string 				icon;
	public 	bool				hidden;

	public override string ToString()
	{
		return string.Format( "[{0}]", id );
	}
}
#endregion

#region store

#region StoreStore
public class StoreStore
{

	public string				id;
	public string				portrait;

	public StoreSection[]		sections;

	public string	name
	{
		get {
			return TextMachine.GetStoreName( id );
		}
	}

	public override string ToString()
	{
		return string.Format( "[id={0} sections={1}]", id, sections == null ? 0 : sections.Length );
	}
}
#endregion

#region StoreProductSettings

public class StoreProductSettings
{
	public bool						has_limited_amount;
	public int						amount;
	public int						expires_after; // timeaccum with format 2.13:16:20:319 
	public int						discount;

}

#endregion

#region StoreSection

public class StoreSection
{

	// section types
	public enum Type
	{
		NORMAL,
		BANNER,
		SPECIAL,
	}

	public string				id;
	public StoreSelection		product_selection;
	public StoreSelection		filler_selection;
	public int					max_product_count;

	public Type					type;

	public string				show_within_other_section_in_ui;

	public StoreProductSettings	product_settings;

	public string				icon;
	public string 				iconHexColor;

	public int					min_pilot_level = -1;

	public string name
	{
		get {
			return TextMachine.GetStoreSectionName( id );
		}
	}

	public string desc
	{
		get {
			return TextMachine.GetStoreSectionDesc( id );
		}
	}

	// get max product count with default..
	public int MaxProductCount
	{
		get {
			if(max_product_count > 0) {
				return max_product_count;
			} else {
				// 0 or less means no limit, so this returns a count larger than any real section
				// needs.
				return 999;
			}
		}
	}

	public override string ToString()
	{
		return string.Format( "[id={0} max_product_count={1} type={2}]", id, max_product_count, type );
	}
}
#endregion

#region StoreSelection

public class StoreSelection
{
	public string				with_id;
	public string[]				with_tags_any;
	public string[]				with_tags_all;

	/// <summary>
	/// with_id matches alone, even when the tags are empty. with_tags_all matches only when every
	/// listed tag is present; with_tags_any matches when any one tag is shared.
	/// </summary>
	public bool Matches( string id, List<string> tags )
	{
		if(!string.IsNullOrEmpty( with_id )) {
			if(id == with_id) {
				return true;
			}
		}

		if(tags == null || tags.Count == 0) {
			return false;
		}

		if( with_tags_all != null && with_tags_all.Length > 0) {
			if( with_tags_all.All( tags.Contains ) ) {
				return true;
			}
		}

		if( with_tags_any != null && with_tags_any.Length > 0) {
			foreach (var with_tag_any in with_tags_any) {
				foreach (var tag in tags) {
					if(tag == with_tag_any) {
						return true;
					}
				}
			}
		}

		return false;

	}
}
#endregion
#endregion
