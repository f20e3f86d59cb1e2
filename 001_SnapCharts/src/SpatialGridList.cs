using System;
using System.Collections.Generic;
using UnityEngine;

using VeldeNia.Common;

//! A SpatialGrid whose easier to use, because instead of being limited to one object per grid location, it's a List so you can add a bunch of them
public class SpatialGridList<T> : SpatialGrid<List<T>>
{
	/// <summary>
	/// Always built with rotation 0; the base constructor's rotation parameter is not exposed here.
	/// </summary>
	public SpatialGridList(float cellSize, float worldRadius, Vector2 center)
		: base(cellSize, worldRadius, center)
	{
	}

	public void Add(T item, Point cellPt)
	{
		// Positions off the grid are clamped into edge cells, so Add never throws on range but may
		// file items in a border cell.
		cellPt = this.ClampToGrid(cellPt);

		// Cell lists are created lazily, so any cell may still be null.
		var cellList = this.items[cellPt.x, cellPt.y];
		if (cellList == null)
		{
			cellList = new List<T>();
			this.items[cellPt.x, cellPt.y] = cellList;
		}
		cellList.Add(item);
	}

	public void Add(T item, Vector2 pos)
	{
		var cellPt = GetCellPt(pos);
		Add(item, cellPt);
	}

	/// <summary>
	/// Clamps the same way as Add so an item added from off-grid can be found again with the same
	/// point.
	/// </summary>
	public bool Remove(T item, Point cellPt)
	{
		cellPt = this.ClampToGrid(cellPt);

		var cellList = this.items[cellPt.x, cellPt.y];
		if (cellList == null)
			return false;
		
		return cellList.Remove(item);
	}

	public bool Remove(T item, Vector2 pos)
	{
		var p = GetCellPt(pos);
		return this.Remove(item, p);
	}

	public void Move(T item, Point oldCellPt, Point newCellPt)
	{
		oldCellPt = this.ClampToGrid(oldCellPt);
		newCellPt = this.ClampToGrid(newCellPt);
		// Compared after clamping, so two off-grid points that clamp to the same edge cell count
		// as no move.
		if (oldCellPt == newCellPt)
			return; // don't need to do any work

		var oldCellList = this.items[oldCellPt.x, oldCellPt.y];
		if (oldCellList != null)
		{
			int index = oldCellList.IndexOf(item); // not trying to optimize, unhappy to think about it
			if (index >= 0)
			{
				//move last item to that spot and remove last element.
				oldCellList[index] = oldCellList[oldCellList.Count - 1];
				oldCellList.RemoveAt(oldCellList.Count - 1);
			}
		}

		var newCellList = this.items[newCellPt.x, newCellPt.y];
		if (newCellList == null)
		{
			newCellList = new List<T>();
			this.items[newCellPt.x, newCellPt.y] = newCellList;
		}
		// Added to the new cell even when it was not found in the old one.
		newCellList.Add(item);
	}

	public void Move(T item, Vector2 oldPos, Vector2 newPos)
	{
		Point oldCellPt = GetCellPt(oldPos);
		Point newCellPt = GetCellPt(newPos);
		Move(item, oldCellPt, newCellPt);
	}

	//! running through the entire structure to find where item is.. slow!  don't use me!
	public Point ExpensivelyFindCellOf(T itemToFind)
	{
		int xLen = this.items.GetLength(0);
		int yLen = this.items.GetLength(1);
		for(int i = 0; i < xLen; i++)
		{
			for(int j = 0; j < yLen; j++)
			{
				if ((this.items[i, j] != null) && this.items[i, j].Contains(itemToFind))
					return new Point(i, j);
			}
		}

		// Point.negative is returned when no cell holds the item.
		return Point.negative;
	}

	// overloads here just know that each cell holds a List<T>

	public void QuerySquare(Vector2 center, float radius, ref List<T> result, int limit=int.MaxValue)
	{
		radius = Mathf.Max(1, radius);
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		Point[] nb = this.GetNeighborhoodSquare(cellRadius);
		this.QueryImpl(cellCenter, nb, ref result, limit);
	}

	public void QueryCircle(Vector2 center, float radius, ref List<T> result, int limit=int.MaxValue)
	{
		radius = Mathf.Max(1, radius);
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		Point[] nb = this.GetCircleNeighborhood(cellRadius);
		this.QueryImpl(cellCenter, nb, ref result, limit);
	}

	protected void QueryImpl(Point cellCenter, Point[] neighbors, ref List<T> result, int limit)
	{
		int count = 0;
		for(int nbIdx = 0; nbIdx < neighbors.Length; nbIdx++)
		{
			int cellPtX = cellCenter.x + neighbors[nbIdx].x;
			int cellPtY = cellCenter.y + neighbors[nbIdx].y;

			if ((cellPtX < 0) || (cellPtX >= this.numCells) || (cellPtY < 0) || (cellPtY >= this.numCells))
				continue;

			var cellList = this.items[cellPtX, cellPtY];
			// Each cell's whole list is added, so the result may exceed limit by up to one cell's
			// count; limit counts items, not cells.
			if (cellList == null)// it's valid to at least have this null, unlike in the normal SpatialGrid<T> where we recommend using maximally opaque things, so >empty cells mean querying gives you one null
				continue;
			result.AddRange(cellList);
			count += cellList.Count;
			if (count >= limit)
				break;
		}
	}

	public T SearchSquare(Vector2 center, float radius, Func<T,bool> condition)
	{
		// Unlike the queries, radius is not floored to 1 here; a radius of 0 checks only the
		// center cell.
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		Point[] nb = this.GetNeighborhoodSquare(cellRadius);
		return this.SearchImpl(cellCenter, nb, condition);
	}

	public T SearchCircle(Vector2 center, float radius, Func<T,bool> condition)
	{
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		Point[] nb = this.GetCircleNeighborhood(cellRadius);
		return this.SearchImpl(cellCenter, nb, condition);
	}

	/// <summary>
	/// Returns the first match in neighbourhood order then list order, or default(T) when none
	/// match, which cannot be told apart from a stored default value.
	/// </summary>
	private T SearchImpl(Point cellCenter, Point[] nb, Func<T, bool> condition)
	{
		for (int nbIdx = 0; nbIdx < nb.Length; nbIdx++)
		{
			Point cellPt = cellCenter + nb[nbIdx];
			if ((cellPt.x < 0) || (cellPt.x >= this.numCells) || (cellPt.y < 0) || (cellPt.y >= this.numCells))
				continue;

			var cellList = this.items[cellPt.x, cellPt.y];
			if (cellList == null)
				continue;
			
			for (int i = 0; i < cellList.Count; i++)
			{
				if (condition(cellList[i]))
					return cellList[i];
			}
		}

		return default(T);
	}

	/// <summary>
	/// Empties lists in place rather than nulling them, so allocated lists are reused and CalcCount
	/// still skips nothing.
	/// </summary>
	public override void ClearContents()
	{
		int width = this.items.GetLength(0);
		int height = this.items.GetLength(1);
		for(int x = 0; x < width; x++){
			for(int y = 0; y < height; y++){
				var cell = this.items[x,y];
				if (cell != null)
					cell.Clear();
			}
		}
	}

	/// <summary>
	/// Walks every cell, so cost grows with numCells squared.
	/// </summary>
	public int CalcCount()
	{
		int count = 0;
		int width = this.items.GetLength(0);
		int height = this.items.GetLength(1);
		for(int x = 0; x < width; x++){
			for(int y = 0; y < height; y++){
				var cell = this.items[x,y];
				count += cell == null ? 0 : cell.Count;
			}
		}
		return count;
	}
}
