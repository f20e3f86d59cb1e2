using System;
using System.Collections.Generic;
using System.Linq;
using VeldeNia.Common;
using LitJson;
using Backend;

/// <summary>
/// On this side both operations always fault, so callers have to handle the fault.
/// </summary>
public class RevisionedStoredData<T>
{
	public IApiClient							api;
	public string								key;

	public int									revision;
	public Func<JsonData, T>					decode;
	public Func<T, JsonData>					encode;

	public UTask<T> Load()
	{
        return UTask<T>.CreateFaultedT(new Exception("Not available on client"));
	}

	public UTask<T> SaveAndLoad( T obj )
	{
        return UTask<T>.CreateFaultedT(new Exception("Not available on client"));
	}
}
#region StoreEnv

public class StoreEnv
{
	public StoreConfig												config;

	// store which is currently active
	// the store shelves get constructed from items inside previous active shelf objects
	public Dictionary<string, StoreShelve>							shelves; // key = revision:store_id:section_id
	
	// store metadata
	public Dictionary<string, RevisionedStoredData<StoreShelve>>	storage;
	
	// for client and server - stuff which got removed
	public List<StoreRemovedShelveItem>								recentlyRemoveItems = new List<StoreRemovedShelveItem>();

}
#endregion
