using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Object = UnityEngine.Object;

using VeldeNia.Common;

/// <summary>
/// Square grid of numCells x numCells cells covering a circular world, rotated about z. matrix maps
/// world (after adding originOffset) to grid space, invMatrix maps back.
/// </summary>
public class SpatialGrid<T>
{
	/// <summary>
	/// Raised by Set only; writes through items directly (SpatialGridList.Add/Move, ClearContents)
	/// do not fire it.
	/// </summary>
	public event Action<Point, T> OnCellSet;

	// immutable after constructor
	protected int numCells;    // square
	protected float cellSize;  // square
	protected float cellEnclosingCircleRadius;
	protected float worldSize;   // square
	protected float worldRadius; // circle
	// this is the difference from '0,0' of the grid to the upper-left corner of the world, so that the world is centered on firstCellUpperLeftCorner
	protected Vector2 originOffset;
	protected float rotation; // z-axis rotation, done last thing so corners are up/down.  see InitTransformMatrices()
	public Matrix4x4 matrix, invMatrix;

	// state
	protected T[,] items;

	// scratch space used by some functions; should probably be supplied by the caller
	private HashSet<Point> escapeVisited = new HashSet<Point>();
	private List<Point> escapeStack = new List<Point>(200);
	private Point[] tmpEscapeStack = new Point[4];

	// most queries involve a small number of distinct radii, so cache those
	protected Dictionary<int, Point[]> cachedSquareNeighborhoods = new Dictionary<int, Point[]>();
	protected Dictionary<int, Point[]> cachedCircleNeighborhoods = new Dictionary<int, Point[]>();
	
	public SpatialGrid(float cellSize, float worldRadius, Vector2 center, float rotation = 0f)
	{
		this.cellSize = cellSize;

		// precompute a radius for the 'circumscribed circle' around a cell, for things needing to deal with potentially-touched grid cells that are bigger than the world.
		float half = cellSize / 2;
		// Half the cell diagonal. For cellSize 2, sqrt(2*1*1) is about 1.414.
		this.cellEnclosingCircleRadius = Mathf.Sqrt(2*half*half);

		this.worldRadius = worldRadius;

		// actually characterized by worldRadius
		float worldDiameter = this.worldRadius * 2;
		// Example: worldRadius 10, cellSize 3 gives ceil(20/3) = 7 cells, already odd; cellSize 2
		// gives 10, bumped to 11 below.
		this.numCells = Mathf.CeilToInt(worldDiameter / cellSize);
		if ((this.numCells & 1) == 0) // force this to be odd, so we don't have weird setup-overlaps in who gets assigned to a cell
		{
			this.numCells++;
		}
		// Because of rounding up and forcing odd, worldSize is at least the world diameter, so the
		// grid overhangs the circle.
		this.worldSize = numCells * cellSize;

		// center defines where origin is in world coordinates -- but our world corner coords are always unmoving, because we don't set the transform's local position at all (we set it's local euler)
		//  also note this is positive -- when used, it's added to points, not subtracted from them
		this.originOffset = -center;

		this.rotation = rotation;
		// we rotate about z axis so our corners and 'verticies' are pointing toward own and right.  rotating about z is the only way it makes sense to me
		//  say we used 30, instead of 45, you'd see edge cells running along the world-edge lengths, rather than starting at the corners
		this.matrix = Matrix4x4.TRS(new Vector3(numCells*0.5f, numCells*0.5f, 0f), Quaternion.Euler(0f,0f,-this.rotation), Vector3.one / this.cellSize);
		// Every grid-to-world conversion below goes through this inverse, so matrix must not be
		// reassigned without recomputing it.
		this.invMatrix = this.matrix.inverse;

		this.items = new T[this.numCells,this.numCells];
	}

	public int GetCellCount() { return this.numCells; }

	// get the world-position of the middle of the cell
	public Vector2 GetCellCenter(Point cell)
	{
		// The +0.5 moves from the cell's lower corner to its middle in grid units.
		var cellCenterGridXYZ = new Vector3(cell.x + 0.5f, cell.y + 0.5f, 0);
		var centerInverse = this.invMatrix.MultiplyPoint(cellCenterGridXYZ);
		// originOffset was added on the way into grid space, so it is subtracted on the way out.
		return new Vector3(centerInverse.x - originOffset.x, centerInverse.y - originOffset.y);
	}

	// get the world-position of the upper-left corner of the cell, given some shift
	public Vector2 GetCellCorner(Point cell, float shift=0)
	{
		// shift is in grid units: 0 gives the cell's corner, 1 the opposite corner, 0.5 the
		// center.
		var cellCornerGridXYZ = new Vector3(cell.x + shift, cell.y + shift, 0);
		var cellCornerWorld = this.invMatrix.MultiplyPoint(cellCornerGridXYZ);
		return new Vector2(cellCornerWorld.x - originOffset.x, cellCornerWorld.y - originOffset.y);
	}

	public Vector2 GetCellCorner(Point cell, Vector2 shift)
	{
		var cellCornerGridXYZ = new Vector3(cell.x + shift.x, cell.y + shift.y, 0);
		var cellCornerWorld = this.invMatrix.MultiplyPoint(cellCornerGridXYZ);
		return new Vector2(cellCornerWorld.x - originOffset.x, cellCornerWorld.y - originOffset.y);
	}

	// get the grid-position (integral) of the given x/y in world-space
	//  ! Note: this does NOT clamp (or wrap or whatever) to the grid's specific indicies --- a position outside the grid's boundry will have an x/y outside of the 0..numCells range.  You should do this yourself.
	public Point GetCellPt(Vector2 pos)
	{
		// Same order as the forward mapping: add originOffset first, then apply matrix.
		var posXYZ = new Vector3(pos.x + originOffset.x, pos.y + originOffset.y, 0);
		var worldToGridXYZ = this.matrix.MultiplyPoint(posXYZ);

		// floor it
		int cellX = (worldToGridXYZ.x > 0) ? (int)worldToGridXYZ.x : (int)worldToGridXYZ.x - 1;
		int cellY = (worldToGridXYZ.y > 0) ? (int)worldToGridXYZ.y : (int)worldToGridXYZ.y - 1;

		return new Point(cellX, cellY);
	}

	//! returns the content AT the given position.  
	//!  Internally, calls GetCellPt() for you.. 
	//!  GetContents(Vector2)==GetContents(GetCellPt(Vector2)) for all inputs
	public T GetContents(Vector2 worldPt)
	{
		return this.GetContents( this.GetCellPt(worldPt) );
	}
	//! returns the content AT the given cell-point...
	//!   ! this is not 'world-space', the X and Y should be within [0,numCells)  !
	public T GetContents(Point cellPt)
	{
		// No bounds check; an out-of-range cell throws IndexOutOfRangeException. Use GetDefault
		// when the point may be outside.
		return this.items[cellPt.x, cellPt.y];
	}
	public T GetDefault(Point cellPt, T def)
	{
		if (!IsWithinGrid(cellPt)){
			return def;
		}
		return this.items[cellPt.x, cellPt.y];
	}
	
#region Check Boundaries
	public bool IsWithinGrid(Vector2 pt)
	{
		return IsWithinGrid(GetCellPt(pt));
	}
	public bool IsWithinGrid(Point cellPt)
	{
		return ((cellPt.x >= 0) && (cellPt.x < this.numCells) && (cellPt.y >= 0) && (cellPt.y < this.numCells));
	}

	/** clips to grid... x and y must be within 0..numCells
	 */
	public Point ClampToGrid(Point cellPt)
	{
		// Out-of-range points are pulled to the nearest edge cell, so callers that clamp silently
		// fold outside positions into border cells.
		if (cellPt.x < 0) cellPt.x = 0;
		if (cellPt.x >= this.numCells) cellPt.x = this.numCells-1;
		if (cellPt.y < 0) cellPt.y = 0;
		if (cellPt.y >= this.numCells) cellPt.y = this.numCells-1;
		return cellPt;
	}
#endregion

#region Write to the structure
	public void Set(T item, Point cellPt)
	{
		// No bounds check here either; Set(item, Vector2) passes the unclamped GetCellPt result
		// straight through.
		this.items[cellPt.x, cellPt.y] = item;
		if (OnCellSet != null){
			OnCellSet(cellPt, item);
		}
	}

	//! helper. see Set(item, cellPt) for more info
	public void Set(T item, Vector2 pos)
	{
		Point cellPt = this.GetCellPt(pos);
		this.Set(item, cellPt);
	}
#endregion

	/**
	 * squares of all the given radius... this includes the corners!
	 * radius == 0 gives us an array of 1 element (the center), radius == 1 gives us an array of 9 (8 neighbors + center)
	 * 
	 * has a cache, so if called two or more times with the same radius... you'll get a cached array.  be sure not to modify it!
	 */
	public Point[] GetNeighborhoodSquare(int radius)
	{
		// The returned array is shared with every later caller of the same radius.
		if (this.cachedSquareNeighborhoods.ContainsKey(radius))
			return this.cachedSquareNeighborhoods[radius];

		// Example: radius 2 gives 5*5 = 25 offsets. Order is x-major, from (-r,-r) to (r,r).
		Point[] nb = new Point[(1 + 2 * radius) * (1 + 2 * radius)];
		int nbIdx = 0;
		for(int cellX = -radius; cellX <= radius; cellX++){
			for(int cellY = -radius; cellY <= radius; cellY++){
				nb[nbIdx] = new Point(cellX, cellY);
				nbIdx++;
			}
		}

		this.cachedSquareNeighborhoods[radius] = nb;
		return nb;
	}

	/** like the square one, but if the neighbor is outside the radius, it's not put into the array 
	 */
	public Point[] GetCircleNeighborhood(int radius)
	{
		if (this.cachedCircleNeighborhoods.ContainsKey(radius))
			return this.cachedCircleNeighborhoods[radius];

		var sqrNeighbors = this.GetNeighborhoodSquare(radius);

		var viableNeighbors = new List<Point>(sqrNeighbors.Length);
		// the max distance a cell-centric world point can be from the center 
		int maxMagSquared = radius*radius + 1;
		for(int nbIdx = 0; nbIdx < sqrNeighbors.Length; nbIdx++)
		{
			var pt = sqrNeighbors[nbIdx];
			if (pt.SqrMagnitude <= maxMagSquared)
				viableNeighbors.Add(pt);
		}
		Point[] arr = viableNeighbors.ToArray();
		cachedCircleNeighborhoods[radius] = arr;
		return arr;
	}

#region Accessors / Properties / Whatevs
	public float WorldSize { get { return this.worldSize; } }
	public float WorldRadius { get { return this.worldRadius; } }
	public float CellSize { get { return this.cellSize; } }
	public float CellEnclosingCircleRadius { get { return this.cellEnclosingCircleRadius; } }
	/// <summary>
	/// Returned as Vector3 with z 0 from the Vector2 offset.
	/// </summary>
	public Vector3 Center { get { return -this.originOffset; } } // our center is the opposite of the originOffset, remember?  the offset is put there by our user so that they can do math with it.
	public float Rotation { get { return this.rotation; } }
	public int CellCount { get { return this.numCells; } }

	public Rect GetCellRect(Point point, float addSize=0)
	{
		// Rect takes a position as its corner, so the corner is moved back by half the size to
		// center the rect on the cell; it is not rotated with the grid.
		Vector2 rectSize = Vector2.one * (this.CellSize + addSize);
		return new Rect(GetCellCenter(point) - rectSize * 0.5f, rectSize);
	}
	#endregion

#region Queries
	/**
	 * radius should be in world-units
	 * result is appended to, not cleared, so clear and reuse those lists!
	 */
	public void QuerySquare(Vector2 center, float radius, ref List<T> result, int limit=int.MaxValue)
	{
		// Radius is floored to 1 world unit before conversion, so at least one ring of neighbours
		// is always searched.
		radius = Mathf.Max(1, radius);
		// Example: radius 5, cellSize 2 gives ceil(2.5) = 3 cells.
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		this.QuerySquare(cellCenter, cellRadius, ref result, limit);
	}
	/**
	 * cellRadius should be in cells
	 * result is appended to, not cleared, so clear and reuse those lists!
	 */
	public void QuerySquare(Point cellCenter, int cellRadius, ref List<T> result, int limit=int.MaxValue)
	{
		Point[] nb = this.GetNeighborhoodSquare(cellRadius);
		this.QueryImpl(cellCenter, nb, ref result, limit);
	}

	/**
	 * radius should be in world-units
	 * result is appended to, not cleared, so clear and reuse those lists!
	 */
	public void QueryCircle(Vector2 center, float radius, ref List<T> result, int limit=int.MaxValue)
	{
		radius = Mathf.Max(1, radius);
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		Point[] nb = this.GetCircleNeighborhood(cellRadius);
		this.QueryImpl(cellCenter, nb, ref result, limit);
	}

	public void QueryCirclePoints(Vector2 center, float radius, ref List<Point> result)
	{
		radius = Mathf.Max(1, radius);
		int cellRadius = Mathf.CeilToInt(radius / this.cellSize);

		Point cellCenter = this.GetCellPt(center);
		Point[] nb = this.GetCircleNeighborhood(cellRadius);
		foreach (var n in nb)
			result.Add(cellCenter + n);
	}
		
	/**
	 * you still have to create the result list yourself! (and clear it first!)
	 */
	private void QueryImpl(Point cellCenter, Point[] nb, ref List<T> result, int limit)
	{
		int count = 0;
		for(int nbIdx = 0; nbIdx < nb.Length; nbIdx++)
		{
			Point cellOffset = nb[nbIdx];
			Point cellPt = cellCenter + cellOffset;

			// Neighbour offsets can reach past the edge, so these are skipped rather than read.
			if ((cellPt.x < 0) || (cellPt.x >= this.numCells) || (cellPt.y < 0) || (cellPt.y >= this.numCells))
				continue;

			T cellContents = this.items[cellPt.x, cellPt.y];
			result.Add(cellContents);

			count++;
			// limit counts cells read, including ones holding default values.
			if (count >= limit)
				break;
		}
	}
#endregion

	public void VisitGrid(Action<Point, Vector2, T> fun)
	{
		for(int x = 0; x < this.numCells; x++)
		{
			for (int y = 0; y < this.numCells; y++)
			{
				Point cell = new Point(x, y);
				var cellPos = GetCellCenter(cell);
				var cellContent = GetContents(cell);
				fun(cell, cellPos, cellContent);
			}
		}
	}

	/**
	 * classic FloodFill.  fills all the neighboring cells into the result if they satisfy {isCellPossibleToFill}
	 */
	public void FloodFill(Point startCell, Func<T, bool> isCellPossibleToFill, List<Point> resultPoints)
	{
		// Same walk as DoesEscape but never stops early, so resultPoints gets every reachable cell
		// that passes the test.
		DoesEscape(startCell, isCellPossibleToFill, resultPoints, isStoppingOnEscape: false);
	}

	/// <summary>
	/// Depth-first walk over 4-connected cells passing isCellOnEscapeRoute. Returns true on
	/// reaching any cell outside the grid when isStoppingOnEscape is set. Uses shared scratch
	/// fields, so it is not reentrant and not for use from several threads at once.
	/// </summary>
	public bool DoesEscape(Point cell, Func<T, bool> isCellOnEscapeRoute, List<Point> resultPoints, bool isStoppingOnEscape=true)
	{
		// ('clear' doesn't deallocate, so this stuff doesn't allocate)
		escapeStack.Clear();
		this.escapeVisited.Clear();
		// The start cell is marked visited up front, so a neighbour cannot push it a second time.
		escapeStack.Add(cell);
		this.escapeVisited.Add(cell);

		// Fixed reference point at the far grid corner (numCells, numCells); neighbour order below
		// is picked relative to it.
		Point startDirection = new Point(this.numCells, this.numCells);
		while (escapeStack.Count > 0)
		{
			// pop
			Point cellPt = escapeStack.Last();
			escapeStack.RemoveAt(escapeStack.Count - 1);

			if (!IsWithinGrid(cellPt))
			{
				// found a path of cells leading to an edge of the map
				if (isStoppingOnEscape)
					return true;
			}
			else
			{
				T item = items[cellPt.x, cellPt.y];

				// Cells failing the test are marked visited when pushed but never added to
				// resultPoints.
				if (!isCellOnEscapeRoute(item))
					continue;

				// visit
				resultPoints.Add(cellPt);

				// push back the neighbors in a direction-dependent order, so that we take approximate-greedy steps
				//  if it's supposed to escape, it will, if not, it won't.  this matters for cases where we a limited number of steps so that we don't touch the whole Grid.
				int startDirX = Math.Abs(startDirection.x - cellPt.x);
				int startDirY = Math.Abs(startDirection.y - cellPt.y);

				// Compare which axis is farther from the reference point and order that axis's
				// neighbours first.
				if (startDirX > startDirY)
				{
					if (cellPt.x <= startDirection.x)
					{
						tmpEscapeStack[0] = new Point(cellPt.x - 1, cellPt.y);
						tmpEscapeStack[1] = new Point(cellPt.x, cellPt.y + 1);
						tmpEscapeStack[2] = new Point(cellPt.x, cellPt.y - 1);
						tmpEscapeStack[3] = new Point(cellPt.x + 1, cellPt.y);
					}
					else
					{
						tmpEscapeStack[0] = new Point(cellPt.x + 1, cellPt.y);
						tmpEscapeStack[1] = new Point(cellPt.x, cellPt.y - 1);
						tmpEscapeStack[2] = new Point(cellPt.x, cellPt.y + 1);
						tmpEscapeStack[3] = new Point(cellPt.x - 1, cellPt.y);
					}
				}
				else
				{
					if (cellPt.y <= startDirection.y)
					{
						tmpEscapeStack[0] = new Point(cellPt.x, cellPt.y - 1);
						tmpEscapeStack[1] = new Point(cellPt.x - 1, cellPt.y);
						tmpEscapeStack[2] = new Point(cellPt.x + 1, cellPt.y);
						tmpEscapeStack[3] = new Point(cellPt.x, cellPt.y + 1);
					}
					else
					{
						tmpEscapeStack[0] = new Point(cellPt.x, cellPt.y + 1);
						tmpEscapeStack[1] = new Point(cellPt.x + 1, cellPt.y);
						tmpEscapeStack[2] = new Point(cellPt.x - 1, cellPt.y);
						tmpEscapeStack[3] = new Point(cellPt.x, cellPt.y - 1);
					}
				}

				// reverse order so they'd execute in this one when popped
				for (int i = tmpEscapeStack.Length - 1; i >= 0; i--)
				{
					if (!this.escapeVisited.Contains(tmpEscapeStack[i]))
					{
						this.escapeVisited.Add(tmpEscapeStack[i]);
						escapeStack.Add(tmpEscapeStack[i]);
					}
				}
			}
		}

		return false;
	}

	/// debug assets
	public void DebugDraw(Color color, float time = 0)
	{
		// Grid corners mapped back to world space. Which one is called top or bottom depends on
		// rotation.
		var topLeft = this.invMatrix.MultiplyPoint(new Vector3(0, this.numCells, 0)).XY() - this.originOffset;
		var topRight = this.invMatrix.MultiplyPoint(new Vector3(0, 0, 0)).XY() - this.originOffset;
		var botLeft = this.invMatrix.MultiplyPoint(new Vector3(this.numCells, 0, 0)).XY() - this.originOffset;
		var botRight = this.invMatrix.MultiplyPoint(new Vector3(this.numCells, this.numCells, 0)).XY() - this.originOffset;
		DebugPlus.DrawTick(topLeft, Color.green, worldRadius: 10, time: time);
		DebugPlus.DrawTick(botLeft, Color.red, worldRadius: 10, time: time);

		// numCells+1 lines to draw both outer edges. ratio runs 0..1 along the two opposite grid
		// edges.
		for(int i = 0; i < this.numCells+1; i++)
		{
			float ratio = i * 1f / this.numCells;


			var a = Vector2.Lerp(topRight, botLeft, ratio);
			var b = Vector2.Lerp(topLeft, botRight, ratio);
			Debug.DrawLine(b, a, color, time);
		}


		for(int i = 0; i < this.numCells+1; i++)
		{
			float ratio = i * 1f / this.numCells;

			var a = Vector2.Lerp(topLeft, topRight, ratio);
			var b = Vector2.Lerp(botRight, botLeft, ratio);
			Debug.DrawLine(a, b, color, time);
		}
	}


	// below is a bunch of stuff for use by GridDebugCell, a game object which displays a cell
	// it's slow which is fine.
	public CellInfo GetCellInfo(Point p)
	{
		int x = p.x;
		int y = p.y;
		// No bounds check; p must be inside the grid.
		var contents = items[x,y];

		var center = GetCellCenter(new Point(x, y));

		var gridSpacePos = new Vector3(x,y,0);
		// Corners inset by 0.01 of a cell so neighbouring cell outlines do not overlap when drawn.
		var topLeft = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.01f, 0.99f, 0)).XY() - this.originOffset;
		var botLeft = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.01f, 0.01f, 0)).XY() - this.originOffset;
		var botRight = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.99f, 0.01f, 0)).XY() - this.originOffset;
		var topRight = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.99f, 0.99f, 0)).XY() - this.originOffset;

		var info = new CellInfo
		{
			Cell = contents,
			X = x,
			Y = y,
			Size = this.cellSize,
			Center = new Vector3(center.x, center.y, 0),
			TopLeft = topLeft,
			BottomLeft = botLeft,
			BottomRight = botRight,
			TopRight = topRight,
		};
		return info;
	}

	public IEnumerable<CellInfo> EnumCellInfos()
	{
		int xLen = this.items.GetLength(0);
		int yLen = this.items.GetLength(1);

		for(int x = 0; x < xLen; x++)
		{
			for(int y = 0; y < yLen; y++)
			{
				yield return GetCellInfo(new Point(x, y));
			}
		}
	}
	public struct CellInfo
	{
		public T Cell;
		public int X, Y;
		public float Size;

		public Vector3 Center;
		public Vector3 TopLeft;
		public Vector3 BottomLeft;
		public Vector3 BottomRight;
		public Vector3 TopRight;
	}

	public void DebugDrawCell(Point cell, Color color, float time = 0)
	{
		var gridSpacePos = cell.ToVector3();
		var topLeft = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.01f, 0.99f, 0)).XY() - this.originOffset;
		var botLeft = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.01f, 0.01f, 0)).XY() - this.originOffset;
		var botRight = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.99f, 0.01f, 0)).XY() - this.originOffset;
		var topRight = this.invMatrix.MultiplyPoint(gridSpacePos + new Vector3(0.99f, 0.99f, 0)).XY() - this.originOffset;

		Debug.DrawLine(topLeft, botLeft, color, time);
		Debug.DrawLine(botLeft, botRight, color, time);
		Debug.DrawLine(botRight, topRight, color, time);
		Debug.DrawLine(topRight, topLeft, color, time);
	}


	/** resets the grid - to use after destroying and recreating a Grid on top of all of your scene's objects
	 */
	public void Clear()
	{
		// Cached neighbourhood arrays depend only on radius, so clearing them is not needed for
		// correctness; it only frees memory.
		this.cachedSquareNeighborhoods.Clear();
		this.cachedCircleNeighborhoods.Clear();
		this.ClearContents();
	}
	public virtual void ClearContents()
	{
		int width = this.items.GetLength(0);
		int height = this.items.GetLength(1);
		for(int x = 0; x < width; x++){
			for(int y = 0; y < height; y++){
				// Resets every cell to default(T), which is null for reference types.
				this.items[x,y] = default(T);
			}
		}
	}

}
