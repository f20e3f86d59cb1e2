/*
 * Lays out a world on three rotated grids: sub-territory cells, wall cells and space ids that
 * share the wall grid's geometry. Wall and spawn states are bit flags in wall-grid bytes, set one
 * point at a time or stamped from an ASCII map. ApplyWallsToTerritories copies wall bits into each
 * territory tile's 4x4 walls array, and MakeWideCanyons and ClipTerritoriesAtTheEdge rewrite
 * territory names. PlaceGroundAssets then picks ground, fence and scatter assets per cell, from
 * the cell's and its neighbors' territory configs and a per-cell Rng. Its picks reflect the
 * territory names present when it runs, and the manual placement methods overwrite single pieces
 * afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using DarkConfig;
using Smooth.Algebraics;
using VeldeNia.Common;
using TDYR;

public class WorldLayout
{

	public int seed;

	public const float cellSize = 12;

	public SpatialGrid<SpawningGridCell> subTerritoryGrid;

	public const int wallsPerCell = 4;
	/// <summary>
	/// 12 / 4 gives 3 world units, so a 4x4 block of wall cells spans one sub-territory cell,
	/// matching the wallsPerCell by wallsPerCell tile walls array.
	/// </summary>
	public const float wallCellSize = cellSize / wallsPerCell;

	// Used as a byte of bit flags: bit 2 for on/off, bit 1 for wallness (ie for sea life)
	public SpatialGrid<byte> wallGrid;

	/// <summary>
	/// Built with the wall grid's cell size, center and rotation, so a wall-grid Point indexes the
	/// same spot here.
	/// </summary>
	public SpatialGrid<SpaceID> spaceIds;


	public List<LayoutSpawnRequest> spawns = new List<LayoutSpawnRequest>(50);

	protected uint nextSpaceId=1;

	protected List<SpaceID> spaceIdList = new List<SpaceID>();
	protected Dictionary<SpaceID, Vector3> spaceCenters = new Dictionary<SpaceID, Vector3>();

	SBConfig sbConfig;

	public float worldRadius = 650;

	/// <summary>
	/// nextSpaceId starts at 1, so this reads 0 until nextSpaceId is raised.
	/// </summary>
	public uint SpaceCount { get { return nextSpaceId-1; } }

	TerritoryTileConfigContainer territoryConfigs;
	GroundAssetContainer groundAssets;

	/// <summary>
	/// Each grid's offset, 6√2 and 1.5√2, equals half its cell size times √2. Territory configs are
	/// loaded under the "territoryTiles" key.
	/// </summary>
	public WorldLayout(int seed, GroundAssetContainer groundAssets, float worldRadius=650)
	{
		this.seed = seed;
		this.worldRadius = worldRadius;
		this.groundAssets = groundAssets;

		subTerritoryGrid = new SpatialGrid<SpawningGridCell>(cellSize, worldRadius, new Vector2(0, 6*Mathf.Sqrt(2)), 45);
		Vector2 wallOffset = new Vector2(0, 1.5f*Mathf.Sqrt(2));
		wallGrid = new SpatialGrid<byte>(wallCellSize, worldRadius, wallOffset, 45);
		spaceIds = new SpatialGrid<SpaceID>(wallCellSize, worldRadius, wallGrid.Center, wallGrid.Rotation);
		Jot.Out("World radius", worldRadius, "subterritories", subTerritoryGrid.GetCellCount(), "walls", wallGrid.GetCellCount());

		Config.Apply("territoryTiles", ref territoryConfigs);
		sbConfig = SBConfig.Instance;


	}

	/// <summary>
	/// Rebuilds every cell's ground placements and hands the configs back unchanged.
	/// </summary>
	TerritoryTileConfigContainer OnHotload(TerritoryTileConfigContainer configs)
	{
		Jot.Out("Re-placing ground assets");
		PlaceGroundAssets();
		return configs;
	}

	/// <summary>
	/// Points outside the grid are ignored; only bit 0x1 changes, so a spawn flag on the same cell
	/// survives.
	/// </summary>
	public void WallOn(Point pt)
	{
		if (!wallGrid.IsWithinGrid(pt))
			return;
		byte cell = wallGrid.GetContents(pt);
		cell = (byte)(cell | 0x1);
		wallGrid.Set(cell, pt);
	}
	/// <summary>
	/// Clears bit 0x1 only, leaving bit 0x2 as it was.
	/// </summary>
	public void WallOff(Point pt)
	{
		if (!wallGrid.IsWithinGrid(pt))
			return;
		byte cell = wallGrid.GetContents(pt);
		cell = (byte) (cell & ~0x1);
		wallGrid.Set(cell, pt);
	}

	/// <summary>
	/// Sets bit 0x2, the flag IsSpawnOn reads, without touching the wall bit.
	/// </summary>
	public void SpawnOn(Point pt)
	{
		if (!wallGrid.IsWithinGrid(pt))
			return;
		byte cell = wallGrid.GetContents(pt);
		cell = (byte) (cell | 0x2);
		wallGrid.Set(cell, pt);
	}
	public void SpawnOff(Point pt)
	{
		if (!wallGrid.IsWithinGrid(pt))
			return;
		byte cell = wallGrid.GetContents(pt);
		cell = (byte) (cell & ~0x2);
		wallGrid.Set(cell, pt);
	}

	/// <summary>
	/// A point outside the grid reads as no spawn instead of being looked up.
	/// </summary>
	public bool IsSpawnOn(Point pt)
	{
		return wallGrid.IsWithinGrid(pt) && ((wallGrid.GetContents(pt) & 2) > 0);
	}

	// Write the map into the world (in particular, the walls and positions)
	public void PlaceMap(ASCIIMap map, Vector3 worldCenter, WallWriteType writeMode = WallWriteType.Additive)
	{
		// the cell at which the map's origin point will be placed
		Point o = wallGrid.GetCellPt(worldCenter);

		// the origin indicated in the map
		Point offset = map.FindFirst("_origin_");

		for(int x=0; x<map.size.x; x++)
		{
			for(int y=0; y<map.size.y; y++)
			{
				// Example: a map entry at (5,3), with "_origin_" at (2,1) and worldCenter in wall
				// cell (100,100), lands on (103,102).
				Point p = new Point(x-offset.x, y-offset.y) + o;

				EntityRecipe recipe = map.map[x,y];
				// In Additive mode entries other than "_wall_" leave existing walls alone;
				// Exclusive clears them, so a stamped area matches the map exactly.
				if (recipe.name == "_wall_")
				{
					WallOn(p);
				}
				else if (writeMode == WallWriteType.Exclusive)
				{
					WallOff(p);
				}
			}
		}
	}

	/// <summary>
	/// Converts the world position to its wall cell before testing.
	/// </summary>
	public bool IsWallOn(Vector2 worldPos)
	{
		Point wallCell = wallGrid.GetCellPt(worldPos);
		return this.IsWallOn(wallCell);
	}

	/// <summary>
	/// Outside the grid counts as no wall.
	/// </summary>
	public bool IsWallOn(Point wallCell)
	{
		if (!wallGrid.IsWithinGrid(wallCell))
			return false;
		byte cellContents = wallGrid.GetContents(wallCell);
		return IsWallOn(cellContents);
	}
	/// <summary>
	/// Tests bit 0x1 alone, so a cell with only the spawn bit (0x2) is not a wall.
	/// </summary>
	public static bool IsWallOn(byte wallCellContents)
	{
		return ((wallCellContents & 0x1) > 0);
	}

	// At the end of map gen, this will be done
	public void ApplyWallsToTerritories(string defaultTerritory)
	{
		// The wall grid's cell count bounds both axes.
		int count = wallGrid.GetCellCount();
		for (int xi=0; xi<count; xi++)
		{
			for (int yi=0; yi<count; yi++)
			{
				Point pt = new Point(xi, yi);
				if (!IsWallOn(pt))
					continue;

				Vector2 wallCellCenter = wallGrid.GetCellCenter(pt);
				Point territoryCell = subTerritoryGrid.GetCellPt(wallCellCenter);

				Point territoryTopLeftInWallCoords = wallGrid.GetCellPt(subTerritoryGrid.GetCellCorner(territoryCell, 0.0001f)); // make sure it's overlapping
				// Example: if the territory cell's top-left lies in wall cell (40,20), wall
				// (42,23) sets walls[2,3].
				Point wallingPoint = pt - territoryTopLeftInWallCoords;

				SpawningGridCell cell = subTerritoryGrid.GetContents(territoryCell);

				// Walls can fall where no territory cell exists yet; one is created under
				// defaultTerritory so the wall is kept.
				if (cell == null)
				{
					TerritoryTile t = new TerritoryTile();
					t.territoryName = defaultTerritory;
					cell = new SpawningGridCell(t);
					subTerritoryGrid.Set(cell, territoryCell);
				}

				// The walls array is allocated on first use at 4x4.
				if (cell.tile.walls == null)
					cell.tile.walls = new bool[WorldLayout.wallsPerCell,WorldLayout.wallsPerCell];
				cell.tile.walls[wallingPoint.x, wallingPoint.y] = true;
			}
		}
	}

	/// <summary>
	/// The three scratch arrays are passed in so callers reuse them; every call rewrites all eight
	/// perimeter entries before use. Empty cells get no assets.
	/// </summary>
	void PlaceGroundAssetsForCell(int x, int y, ref bool[] perimeter, ref bool[] fencePerimeter, ref FourPieceTile[,] fenceTiles)
	{
		// This local shadows the territoryConfigs field and is read fresh from SBConfig on each
		// call.
		TerritoryTileConfigContainer territoryConfigs = SBConfig.Instance.GetTerritoryConfigs();
		Point cellPt = new Point(x,y);
		string territoryName = GetSubterritoryName(cellPt);
		var config = territoryConfigs.Get(territoryName);
		var cell = subTerritoryGrid.GetContents(cellPt);

		if (cell == null)
			return;
		cell.tile.Reset(2);

		// FILL THE EIGHTFOLD GROUND ARRAY
		for(int i=0; i<8; i++)
		{
			// Neighbors off the grid or empty resolve to "water" through GetSubterritoryName.
			Point neighborPt = cellPt+FourPieceTileUtils.PerimeterNeighbors[i];
			string neighborTerritoryName = GetSubterritoryName(neighborPt);
			var neighborConfig = territoryConfigs.Get(neighborTerritoryName);

			// Ground edges follow continuity groups, while fence edges appear wherever the
			// neighbor's config differs, even inside one continuity group.
			perimeter[i] = config.IsInSameContinuityGroup(neighborConfig);
			fencePerimeter[i] = config == neighborConfig;
		}

		FourPieceTileUtils.FillTileArray(perimeter, ref cell.tile.groundTiles);
		FourPieceTileUtils.FillTileArray(fencePerimeter, ref fenceTiles);



		// The Rng is created per cell from the cell point and the seed; the draws below use it in
		// a fixed order, so adding or removing a draw shifts every later pick in this cell.
		Rng rng = Rng.Create(cellPt, seed);

		for(int xiInCell=0; xiInCell<2; xiInCell++)
		{
			for(int yiInCell=0; yiInCell<2; yiInCell++)
			{
				// Choose grass vs cliff linings
				Tuple<string,FourPieceTile> groundAssetKey = Tuple.Create(config.cliffTag, cell.tile.groundTiles[xiInCell,yiInCell]);
				// Only Center quarters take the groundTag; edge and corner quarters use the
				// cliffTag.
				if (cell.tile.groundTiles[xiInCell,yiInCell] == FourPieceTile.Center)
					groundAssetKey = Tuple.Create(config.groundTag, cell.tile.groundTiles[xiInCell,yiInCell]);

				// choose a random asset
				// Note: we cannot cut out the common keys using an exception here, as we get round off errors.
				// (cannot use Distribution generate limited because we need to assign the remaining probability to the single place we run 100% probability
				List<GroundAsset> choices = groundAssets.BottomPieces.GetDefault(groundAssetKey, s_emptyGroundAssets);
				// A "_none_" tag marks an intentionally empty lookup, so only other tags report an
				// error.
				if (choices.Count == 0)
				{
					if (groundAssetKey.Item1 != "_none_")
						Jot.Error("No ground asset found for", groundAssetKey);
				}
				else
				{
					GroundAsset asset = choices.PickRandomWeighted(GetAssetWeight, ref rng);
					// Quarter (1,0) is placed at (1.5, 0.5) in cell-local units.
					cell.tile.groundTileAssets[xiInCell,yiInCell] = new GroundAssetPlacement { ID=asset.ID, position = GetGroundTilePosition(new Point(xiInCell,yiInCell)) };
				}
			}
		}

		if (!string.IsNullOrEmpty(config.fenceTag))
		{
			for(int xiInCell=0; xiInCell<2; xiInCell++)
			{
				for(int yiInCell=0; yiInCell<2; yiInCell++)
				{
					// Fence pieces go only on the non-Center quarters, where the fence perimeter
					// produced an edge.
					if (fenceTiles[xiInCell,yiInCell] == FourPieceTile.Center)
						continue;

					if (config.fenceTag == "_none_")
						continue;

					// choose a random asset
					// Note: we cannot cut out the common keys using an exception here, as we get round off errors.
					// (cannot use Distribution generate limited because we need to assign the remaining probability to the single place we run 100% probability
					var fenceKey = Tuple.Create(config.fenceTag, fenceTiles[xiInCell,yiInCell]);
					List<GroundAsset> choices = groundAssets.BottomPieces.GetDefault(fenceKey, s_emptyGroundAssets);
					if (choices.Count == 0)
					{
						if (fenceKey.Item1 != "_none_")
							Jot.Error("No ground asset found for", fenceKey);
					}

					if (choices.Count != 0)
					{
						GroundAsset asset = choices.PickRandomWeighted(GetAssetWeight, ref rng);

						GroundAssetConfig conf = null;
						conf = sbConfig.groundAssetConfigs.Get(asset.name);

						// NOTE: with 32x32 fence tiles, we can only flip at the origin, which means this only works in the upper left for outer tiles, and the lower right for inner tiles
						var flip = conf==null || conf.canFlipX ? rng.GetNextBool() : false;

						cell.tile.groundScatterAssets.Add(new GroundAssetPlacement
						{
							ID = asset.ID,
							position = GetGroundTilePosition(new Point(xiInCell,yiInCell)),
							rotation = FourPieceTileUtils.GetTileRotation(xiInCell,yiInCell, fenceTiles[xiInCell,yiInCell]),
							scale = FourPieceTileUtils.GetTileScale(fenceTiles[xiInCell,yiInCell], flip)
						});
					}
				}
			}

		}

		bool allCenter = cell == null || cell.tile.IsAllCenterTiles();
		bool hasWalls = cell == null || cell.tile.HasWalls();

		// Random scatter goes only on cells whose four quarters are plain Center ground and which
		// carry no walls.
		if (allCenter && !hasWalls)
		{
			var chance = config.groundScatterProbability;
			// Short-circuiting means the Rng is drawn only when a probability is configured.
			if (chance.HasValue && rng.GetNextFloat() < chance.Value && config.scatterTag != "_none_")
			{
				string tag = config.scatterTag;
				List<GroundAsset> choices = groundAssets.ScatterPieces.GetDefault(tag, s_emptyGroundAssets);
				if (choices==null || choices.Count==0)
				{
					Jot.Error("No scatters found for", tag, "in territory", config.name);
					// Returning here ends this cell's processing.
					return;
				}

				GroundAsset asset = choices.PickRandomWeighted(GetAssetWeight, ref rng);

				Distribution rotation = config.groundScatterRotation;
				Distribution scaleBase = config.groundScatterScale;

				GroundAssetConfig conf = null;
				conf = sbConfig.groundAssetConfigs.Get(asset.name);
				// Per-asset rotation and scale distributions replace the territory's defaults when
				// set.
				if (conf!=null && conf.randomRotation!=null)
					rotation = conf.randomRotation;
				if (conf!=null && conf.randomScale!=null)
					scaleBase = conf.randomScale;

				// Subtracting 0.5 centers the offset on (1,1), the middle of the cell, since
				// quarters sit at 0.5 and 1.5.
				var randomOffset = new Vector2(rng.GetNextFloat()-0.5f, rng.GetNextFloat()-0.5f);
				cell.tile.groundScatterAssets.Add(new GroundAssetPlacement
				{
					position = new Vector2(1,1) + randomOffset,
					ID = asset.ID,
					rotation = rotation.Generate(ref rng),
					scale = GenerateFlips(conf, ref rng) * scaleBase.Generate(ref rng)
				});
			}
		}
	}

	/// <summary>
	/// Does nothing without a ground asset container; Init runs before each full pass, then every
	/// cell of the square grid is processed.
	/// </summary>
	public void PlaceGroundAssets()
	{
		if (groundAssets == null)
			return;
		// This same logic can be used when the ground tiles are edited; we can just use this subrange of the arrays to patch the tiles.

		groundAssets.Init();

		int cellCount = subTerritoryGrid.CellCount;
		bool[] perimeter = new bool[8];
		bool[] fencePerimeter = new bool[8];
		FourPieceTile[,] fenceTiles = new FourPieceTile[2,2];
		for(int xi=0; xi<cellCount; xi++)
		{
			for(int yi=0; yi<cellCount; yi++)
			{
				PlaceGroundAssetsForCell(xi, yi, ref perimeter, ref fencePerimeter, ref fenceTiles);
			}
		}
	}

	/// <summary>
	/// Repaints only the given cells and skips Init, so the container must already have been set up
	/// by an earlier PlaceGroundAssets.
	/// </summary>
	public void PlaceGroundAssetsForPointSet(HashSet<Point> points)
	{
		if (groundAssets == null)
			return;

		bool[] perimeter = new bool[8];
		bool[] fencePerimeter = new bool[8];
		FourPieceTile[,] fenceTiles = new FourPieceTile[2,2];

		foreach(var point in points)
		{
			PlaceGroundAssetsForCell(point.x, point.y, ref perimeter, ref fencePerimeter, ref fenceTiles);
		}
	}

	/// <summary>
	/// Assets with no config weigh 1.
	/// </summary>
	float GetAssetWeight(GroundAsset a)
	{
		GroundAssetConfig conf = sbConfig.groundAssetConfigs.Get(a.name);
		if (conf == null)
			return 1f;
		return conf.weight;
	}

	/// <summary>
	/// A null config allows both flips; each allowed axis draws one bool and becomes -1 on true,
	/// giving a ±1 vector that multiplies the scale.
	/// </summary>
	Vector2 GenerateFlips(GroundAssetConfig assetConf, ref Rng rng)
	{
		bool canFlipX = true;
		bool canFlipY = true;
		if (assetConf != null)
		{
			canFlipX = assetConf.canFlipX;
			canFlipY = assetConf.canFlipY;
		}
		Vector2 flips = Vector2.one;
		if (canFlipX && rng.GetNextBool())
			flips.x = -flips.x;
		if (canFlipY && rng.GetNextBool())
			flips.y = -flips.y;
		return flips;
	}


	/// <summary>
	/// Point (0,1) gives (0.5, 1.5), the center of that quarter of the cell.
	/// </summary>
	public static Vector2 GetGroundTilePosition(Point withinTilePos)
	{
		return new Vector2(withinTilePos.x+0.5f, withinTilePos.y+0.5f);
	}

	/// <summary>
	/// Shared fallback for missing keys; callers only read it.
	/// </summary>
	static List<GroundAsset> s_emptyGroundAssets = new List<GroundAsset>();

	/// <summary>
	/// Keys are "x_y" in half-cell quarter units, counted from the origin's sub-territory cell.
	/// </summary>
	public void PlaceManualGroundTiles(Vector2 origin, Dictionary<string, ManualGroundTileConfig> ground_tiles, byte territoryID)
	{
		var originPt = subTerritoryGrid.GetCellPt(origin);

		if (ground_tiles == null)
			return;
		foreach(var keyValue in ground_tiles)
		{
			string[] keyParts = keyValue.Key.Split('_');
			int pieceX = int.Parse(keyParts[0]);
			int pieceY = int.Parse(keyParts[1]);

			var termCell = new Point(pieceX, pieceY);
			// Example: origin cell (10,4) and key "3_5" give (23,13) / 2 = (11,6), and odd
			// coordinates pick quarter (1,1).
			var cellPt = (termCell + (originPt*2)) / 2;
			var withinCellPt = new Point((termCell.x & 1) <= 0 ? 0 : 1, (termCell.y&1) <= 0 ? 0 : 1);

			if (!subTerritoryGrid.IsWithinGrid(cellPt))
				continue;

			var cell = subTerritoryGrid.GetContents(cellPt);
			if (cell == null)
				continue;

			var asset = groundAssets.ByName.GetDefault(keyValue.Value.asset, null);
			if (asset == null)
			{
				Jot.Error("No ground asset named", keyValue.Value.asset);
				continue;
			}

			// Forcing Center marks the quarter as plain ground, so later IsAllCenterTiles checks
			// see it that way.
			cell.tile.groundTiles[withinCellPt.x, withinCellPt.y] = FourPieceTile.Center;
			cell.tile.groundTileAssets[withinCellPt.x, withinCellPt.y] = new GroundAssetPlacement
			{
				ID = asset.ID,
				position = GetGroundTilePosition(withinCellPt),
				rotation = (float)keyValue.Value.rotation
			};

			// The placement is read out, changed and written back so the override lands in the
			// array even if GroundAssetPlacement is a value type.
			if (territoryID != cell.tile.territoryID)
			{
				var placement = cell.tile.groundTileAssets[withinCellPt.x, withinCellPt.y];
				placement.territoryIDOverride = territoryID;
				cell.tile.groundTileAssets[withinCellPt.x, withinCellPt.y] = placement;
			}
		}
	}

	/// <summary>
	/// Positions are stored as given with isFullPrecision set, while procedural scatters use
	/// cell-local coordinates.
	/// </summary>
	public void PlaceManualScatters(List<ManualGroundScatterConfig> scatters)
	{
		if (scatters == null)
			return;
		foreach (var scatter in scatters)
		{
			var cellPt = subTerritoryGrid.GetCellPt(scatter.position);

			var cell = subTerritoryGrid.GetContents(cellPt);
			if (cell == null)
				continue;

			if (cell.tile.groundScatterAssets == null)
				cell.tile.groundScatterAssets = new List<GroundAssetPlacement>();

			var asset = groundAssets.ByName.GetDefault(scatter.asset, null);
			if (asset == null)
			{
				Jot.Error("No ground asset named", scatter.asset);
				continue;
			}

			cell.tile.groundScatterAssets.Add(new GroundAssetPlacement
			{
				ID = asset.ID,
				position = scatter.position,
				rotation = (float)scatter.rotation,
				isFullPrecision = true
			});
		}
	}

	/// <summary>
	/// Where two 4-neighbors are in different close-canyon groups, the cell with the higher ID is
	/// carved into "canyonFloor", and its walls are cleared.
	/// </summary>
	public void MakeWideCanyons()
	{
		// first, we change things to ensure spacing
		// and copy some special number of cells, which can be spaced anywhere else
		int cellCount = subTerritoryGrid.CellCount;
		for(int xi=0; xi<cellCount; xi++)
		{
			for(int yi=0; yi<cellCount; yi++)
			{
				Point pt = new Point(xi, yi);
				string origName = GetSubterritoryName(pt);
				// Cells already carved earlier in this pass are skipped, so carving spreads no
				// further from them.
				if (origName == "canyonFloor")
					continue;
				var orig = territoryConfigs.Get(origName);
				if (orig.closeCanyonGroup == "_any_")
					continue;

				foreach(var dir in Point.Neighbor4)
				{
					Point nPt = pt+dir;
					if (!subTerritoryGrid.IsWithinGrid(nPt))
						continue;

					string nName = GetSubterritoryName(nPt);
					var n = territoryConfigs.Get(nName);

					if (n.name == "canyonFloor")
						continue;

					// The ID comparison makes only one side of each boundary carve.
					if (!orig.IsInSameCloseCanyonGroup(n) && n.ID < orig.ID)
					{
						// Spacing below 1 still carves the cell itself; spacing 2 carves the cell
						// plus its +x, +y and +x+y cells.
						int width = System.Math.Max(1, orig.closeCanyonSpacing);
						for(int wx=0; wx<width; wx++)
						{
							for(int wy=0; wy<width; wy++)
							{
								// The carved block extends only toward +x and +y from the cell,
								// and cells outside the grid or empty are skipped.
								Point ptInc = pt+new Point(wx,wy);
								if (!subTerritoryGrid.IsWithinGrid(ptInc))
									continue;
								var cellInc = subTerritoryGrid.GetContents(ptInc);
								if (cellInc == null)
									continue;
								cellInc.tile.territoryName = "canyonFloor";

								// The ID is looked up again so it matches the new name.
								cellInc.tile.LookupTerritoryID(territoryConfigs);

								// these are discarded anwyay
								if (cellInc.tile.walls != null)
								{
									int wallCount = cellInc.tile.walls.GetLength(0);
									for(int wxi=0; wxi<wallCount; wxi++)
									{
										for(int wyi=0; wyi<wallCount; wyi++)
										{
											cellInc.tile.walls[wxi, wyi] = false;
										}}}
							}
						}
					}
				}

			}
		}
	}

	/// <summary>
	/// Renames cells on all four border rows and columns to "water"; empty border cells are left
	/// unset since lookups already read them as water.
	/// </summary>
	public void ClipTerritoriesAtTheEdge()
	{
		int cellCount = subTerritoryGrid.CellCount;
		for(int xi=0; xi<cellCount; xi++)
		{
			var c = subTerritoryGrid.GetContents(new Point(xi, 0));
			if (c != null)
				c.territoryName = "water"; // should actually be canyon floor or water
			c = subTerritoryGrid.GetContents(new Point(0, xi));
			if (c != null)
				c.territoryName = "water";
			c = subTerritoryGrid.GetContents(new Point(cellCount-1, xi));
			if (c != null)
				c.territoryName = "water";
			c = subTerritoryGrid.GetContents(new Point(xi, cellCount-1));
			if (c != null)
				c.territoryName = "water";
		}
	}

	// Helper methods to extract terrirtory info
	string GetSubterritoryName(Point worldPt)
	{
		string nullTile = "water"; // this is the default in Map::am, and will be most things that are out of bounds

		if (!subTerritoryGrid.IsWithinGrid(worldPt))
			return nullTile;
		var cell = subTerritoryGrid.GetContents(worldPt);
		if (cell==null || string.IsNullOrEmpty(cell.territoryName))
			return nullTile;
		return cell.territoryName;
	}
}

/// <summary>
/// Wraps a TerritoryTile; territoryName reads and writes through to the tile.
/// </summary>
[System.Serializable]
public class SpawningGridCell
{
	/// <summary>
	/// The tile is still null when this runs, so a fresh one is always created.
	/// </summary>
	public SpawningGridCell()
	{
		if (tile == null)
			tile = new TerritoryTile();
	}
	public SpawningGridCell(TerritoryTile t)
	{
		tile = t;
	}

	public string territoryName { get { return tile.territoryName; } set { tile.territoryName = value; } }
	public bool[,] walls { get { return tile.walls; } }
	public FourPieceTile[,] groundTiles { get { return tile.groundTiles; } }

	/// <summary>
	/// Drops the territory link, ID and name while keeping walls and ground data.
	/// </summary>
	public void Clear()
	{
		territory = null;
		tile.territoryID = 0;
		tile.territoryName = null;
	}

	public string preTerritory;
	public int preSpawnIdx;
	public SpawningTerritory territory;

	public TerritoryTile tile;
}
