/*
 * Plain data for store shelves: the products placed in one store section, the filler that filled
 * it and when that filler ends, and records of removed items with their removal time.
 */
using System.Collections.Generic;
using VeldeNia.Common;

#region StoreShelve

public class StoreShelve
{
	public string 					store_id;
	public string 					section_id;

	public List<StoreShelveItem>	items;

	public string 					active_filler;
	public int						filler_end_timestamp;

	public string id
	{
		get {
			// The key is built from the fixed revision "1" together with the store id and section
			// id.
			return StoreAlgorithms.CalcShelveKey( "1", store_id, section_id );
		}
	}

	public override string ToString()
	{
		return string.Format( "[id={0} active_filler={1}]", id, active_filler );
	}

}
#endregion

#region StoreRemovedShelveItem
public class StoreRemovedShelveItem
{

	public float				remove_time; // non timezone specific
	
	public string 				store_id;
	public string 				section_id;

	public StoreShelveItem		item;

}
#endregion

#region StoreShelveItem

public class StoreShelveItem
{
	public string				product;
	public bool					has_limited_amount;
	public int					amount;
	public int					expires_timestamp;
	public int					discount;
	public int					sort_order;

	public bool CanExpire
	{
		get
		{
			// A timestamp of 0 or below means the item never expires.
			return expires_timestamp > 0;
		}
	}

	public override string ToString()
	{
		return string.Format( "[product={0} amount={1} expires_timestamp={2} discount={3}]", product, amount, expires_timestamp, discount );
	}

}
#endregion
