/*
 * Describes one square territory cell: its position, its territory name and byte ID, a 2×2 grid of
 * ground tile kinds, one ground asset per quarter, loose scatter assets and an optional square
 * wall grid. Names and IDs convert through a TerritoryTileConfigContainer, with "water" as the
 * fallback territory. FromSpawningGridCell builds a bare water tile for an empty cell and
 * otherwise hands back the cell's own tile, after giving it its ID and position.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class TerritoryTile  {

	public VeldeNia.Common.Point pt;
	public string territoryName;
	public byte territoryID;

	public bool[,] walls;
	public FourPieceTile[,] groundTiles;
	public GroundAssetPlacement[,] groundTileAssets;
	public List<GroundAssetPlacement> groundScatterAssets;

	/// <summary>
	/// Prepare this territory tile for re-use.
	/// </summary>
	/// <param name="size"></param>
	public void Reset(int size)
	{
		if(groundTiles == null)
		{
			groundTiles= new FourPieceTile[size, size];
		}
		if(groundTileAssets == null)
		{
			groundTileAssets = new GroundAssetPlacement[size, size];
		}
		if(groundScatterAssets == null)
		{
			groundScatterAssets = new List<GroundAssetPlacement>();
		}
		else
		{
			groundScatterAssets.Clear();
		}
	}

	public static TerritoryTile FromSpawningGridCell(Point pt, SpawningGridCell sgc, TerritoryTileConfigContainer configs)
	{
		// No spawning cell gives a water tile with no grids, walls or scatter list.
		if(sgc == null)
		{
			TerritoryTile tt = new TerritoryTile();
			tt.pt = pt;
			tt.territoryID = configs.Get("water", (string) null).ID;
			return tt;
		}
		else
		{
			// Returns the cell's own tile object, changed in place, so the cell and the caller
			// share it.
			sgc.tile.LookupTerritoryID(configs);
			sgc.tile.pt = pt;
			return sgc.tile;
		}
	}

	/// <summary>
	/// For centralized memory
	/// </summary>
	/// <param name="configs"></param>
	public void LookupTerritoryID(TerritoryTileConfigContainer configs)
	{
		//its water by default - since that's the bottomost layer
		territoryID = configs.Get(territoryName, "water").ID;
	}

	public void LookupTerritoryName(TerritoryTileConfigContainer configs)
	{
		TerritoryTileConfig ttc = configs.Get(territoryID);
		// An ID with no config leaves territoryName as it was.
		if(ttc == null)
		{
			return;
		}
		territoryName = ttc.name;
	}

	/// <summary>
	/// Whether all ground tiles of this territory tile are center tiles.
	/// </summary>
	public bool IsAllCenterTiles()
	{
		if(groundTiles == null)
		{
			return false;
		}
		// Only the [0,0] to [1,1] corner is checked, which matches the 2×2 grid that the
		// serializer writes and reads.
		for(int i = 0; i< 2; i++)
		{
			for(int j = 0; j< 2; j++)
			{
				if(groundTiles[i,j] != FourPieceTile.Center)
				{
					return false;
				}
			}
		}

		return true;
	}

	public bool HasWalls()
	{
		if(walls == null)
		{
			return false;
		}
		// The wall grid is treated as square, so dimension 0 bounds both loops.
		int n = walls.GetLength(0);
		for(int i = 0; i < n; i++)
		{
			for(int j = 0; j < n; j++)
			{
				if(walls[i,j])
				{
					return true;
				}
			}
		}
		return false;
	}

	public override string ToString()
	{
		return string.Format("TerritoryTile({0}, {1})", territoryName, territoryID);
	}
}
