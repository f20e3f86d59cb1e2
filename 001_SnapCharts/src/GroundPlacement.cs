/*
 * Streams ground scenery around the camera: it finds the grid cells whose height slab meets the
 * camera frustum, and for each cell builds pooled ground pieces, scattered decorations and walls
 * from the TerritoryTile stored in a spawn grid. ChangeCell first hides what an entry already
 * held, then rebuilds it from the tile, or from a synthetic water tile when the cell lies outside
 * the spawn grid. HideCell returns every spawned transform to the pool it came from. Init assigns
 * the pool and configs that ChangeCell and HideCell read, and Awake sets tileSize before Init uses
 * it.
 */
using System.Collections.Generic;
using DarkConfig;
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;
using Rewired;
using Smooth.Algebraics;

public class GroundPlacement : GridPlacementBase<GroundPlacementEntry> {
	/// <summary>
	/// Assigned in Awake, so it refers to the most recently awoken component.
	/// </summary>
	public static GroundPlacement Instance;
	public GameObject GenericPrefab;
	public Transform WallColliderPrefab;

	public GroundAssetContainer GroundAssetsWrapper { get { return GroundAssets; } }

	private float groundHeight;
	private float tileSize;

	/// <summary>
	/// Square root of two; the visibility test multiplies the cell size by it, so the box spans the
	/// cell's diagonal.
	/// </summary>
	private const float SQRT2 = 1.41421356f;

	/// <summary>
	/// Mixed with the world cell when ChangeCell seeds its generator for ground picks, flips and
	/// rotations.
	/// </summary>
	private int baseSeed = 1000;

	private SpatialGrid<TerritoryTile> spawnGrid;
	public GroundAssetContainer GroundAssets;

	/// <summary>
	/// Shared fallback for dictionary lookups with no entry; callers only read its Count, and
	/// nothing may be added to it.
	/// </summary>
	private static List<GroundAsset> s_emptyGroundAssets = new List<GroundAsset>();

	void Awake() {
		Instance = this;
		// Must be set before Init, which builds the grid scale and the visibility bounds from it.
		tileSize = 12;
	}

	/// <summary>
	/// Passing null makes GetCurrentlyVisibleGridPoints return an empty set and makes ChangeCell
	/// return at once, so no new cells are built until a grid is set again.
	/// </summary>
	public void SetSpawnGrid(SpatialGrid<TerritoryTile> grid) {
		spawnGrid = grid;
		Clear();
	}

	protected override void Init() {
		InitScale(tileSize, 10, Vector4.one * 0.1f, new Vector2(0f, tileSize / 2 * Mathf.Sqrt(2)));

		base.Init();


		// The pool, territory config and sbConfig are only assigned from here on, so ChangeCell,
		// HideCell and SpawnGroundAsset depend on Init having run.
		GroundAssetsWrapper.Init();

		DarkConfig.Config.Apply ("territoryTiles", ref territoryConfig);
		pool = PoolManager.Pools ["Ground"];

		sbConfig = SBConfig.Instance;
	}

	/// <summary>
	/// On a login after the first: the ground of the last server's tiles goes until the new
	/// server's tiles come.
	/// </summary>
	protected void Reinit() {
		SetSpawnGrid(null);
	}

	 /// <summary>
	 /// Intersects the ray with the plane z = groundHeight. The Raycast return value is ignored,
	 /// and SetZ forces the point onto that height either way.
	 /// </summary>
	 static Vector3 RayToGround(Ray ray, float groundHeight) {
		Plane plane = new Plane (Vector3.back, new Vector3 (0.0f, 0.0f, groundHeight));
		float distance = 0f;
		plane.Raycast (ray, out distance);
		return ray.GetPoint (distance).SetZ (groundHeight);
	}

	private List<Point> tmpPotentialPoints = new List<Point>(100);
	/// <summary>
	/// cellTopHeight starts at 0 and cellBottomHeight at 29, so each tested box is centred at z
	/// 14.5 and is 29 deep.
	/// </summary>
	private float cellTopHeight;
	private float cellBottomHeight = 29;

	protected HashSet<Point> tmpPointsChecked = new HashSet<Point>();

	/// <summary>
	/// Flood-fills outward from the cell under the screen centre. Each cell popped from the stack
	/// is tested against the frustum. When a visible cell is first expanded, its eight neighbours
	/// are pushed unless they are already visible or queued. Cells that fail are not remembered, so
	/// another visible neighbour can push and test them again. The returned set is a reused buffer
	/// and is rebuilt on every call.
	/// </summary>
	protected override HashSet<Point> GetCurrentlyVisibleGridPoints() {
		Vector3 cornerPoint = RayToGround(Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)), cellTopHeight);
		if (Application.isEditor && debugDraw) {
			DebugPlus.DrawArrow (Camera.main.transform.position, cornerPoint - Camera.main.transform.position, Color.green, 1f, 0.0f);

			Debug.DrawLine (cornerPoint.SetZ(cellTopHeight), cornerPoint.SetZ(cellBottomHeight), Color.black);
		}
		tmpPoints.Clear();
		tmpPointsChecked.Clear();
		tmpPotentialPoints.Clear();

		if (spawnGrid == null) {
			return tmpPoints;
		}

		Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(Camera.main);

		// If this starting cell fails the test, the loop ends after one pass and the result is
		// empty.
		Point startPt = gridCoords.GetCellPt (cornerPoint);
		tmpPotentialPoints.Add(startPt);
		while (tmpPotentialPoints.Count > 0) {
			Point pt = tmpPotentialPoints[tmpPotentialPoints.Count - 1];
			tmpPotentialPoints.RemoveAt(tmpPotentialPoints.Count - 1);

			float middleHeight = (cellTopHeight + cellBottomHeight) / 2;
			// With a cell size of 12, the box is about 16.97 wide on x and y, and on z it runs
			// from cellTopHeight to cellBottomHeight.
			Bounds b = new Bounds(gridCoords.GetCellCenter(pt).XYZ().SetZ(middleHeight), (Vector3.one * gridCoords.CellSize * SQRT2).SetZ(cellBottomHeight - cellTopHeight));
			if (Application.isEditor && debugDraw) {
				DebugPlus.DrawBounds(b, Color.grey);
			}
			if (GeometryUtility.TestPlanesAABB(frustum, b)) {
				if (Application.isEditor && debugDraw) {
					DebugPlus.DrawBounds(b, Color.magenta);
				}
				tmpPoints.Add(pt);

				// Guards against expanding the same cell twice when it is reached again through
				// another path.
				if(!tmpPointsChecked.Contains(pt))
					foreach (Point neighbour in Neighbours2D.Eight) {
						Point next = pt + neighbour;
						if (!tmpPoints.Contains(next) && !tmpPotentialPoints.Contains(next)) {
							tmpPotentialPoints.Add(next);
						}
					}

				tmpPointsChecked.Add(pt);
			}
		}

		return tmpPoints;
	}

	/// <summary>
	/// The entry's spawned lists are filled later by ChangeCell and PlaceWalls.
	/// </summary>
	protected override GroundPlacementEntry CreateCell(Point cell) {
		GroundPlacementEntry newEntry = new GroundPlacementEntry(cell, this);
		return newEntry;
	}

	/// <summary>
	/// Falls back to "water" when there is no grid, the point is outside it, the cell has no tile,
	/// or the tile has no name.
	/// </summary>
	private string GetSubterritory(Vector2 worldPos) {
		string result = "water";
		if (spawnGrid == null) {
			return result;
		}

		Point cell = spawnGrid.GetCellPt(worldPos);
		if (!spawnGrid.IsWithinGrid(cell)) {
			return result;
		}

		TerritoryTile contents = spawnGrid.GetContents(cell);
		if(contents != null && contents.territoryName != null)
			result = contents.territoryName;

		return result;
	}

	private string GetSubterritory(Point worldCell) {
		return GetSubterritory(PositionForCell(worldCell));
	}

	private TerritoryTile GetEmptyWaterTile(Point pt) {
		TerritoryTileConfig water = territoryConfig.Get("water");

		TerritoryTile result = new TerritoryTile {
			pt = pt,
			territoryName = "water",
			territoryID = water.ID,
			walls = new bool[2,2],
			groundTiles = new FourPieceTile[,] {
				{ FourPieceTile.Center, FourPieceTile.Center },
				{ FourPieceTile.Center, FourPieceTile.Center },
			},
			groundTileAssets = new GroundAssetPlacement[2,2]
		};

		// Seeded only from the point, so the same outside point yields the same water pieces each
		// time.
		var rng = Rng.Create(pt);
		for (int subTileX = 0; subTileX < 2; subTileX++) {
			for (int subTileZ = 0; subTileZ < 2; subTileZ++) {
				Tuple<string, FourPieceTile> tileKey = Tuple.Create(water.groundTag, result.groundTiles[subTileX, subTileZ]);
				var bottomPieces = GroundAssetsWrapper.BottomPieces.GetDefault(tileKey, s_emptyGroundAssets);

				if (bottomPieces.Count == 0) {
					Jot.Error ("No ground asset found for", tileKey);
					continue;
				}
				var asset = bottomPieces.Choose(ref rng);

				result.groundTileAssets [subTileX, subTileZ] = new GroundAssetPlacement {
					ID = asset.ID,
					position = WorldLayout.GetGroundTilePosition (new Point (subTileX, subTileZ))
				};
			}
		}
		return result;
	}

	protected override void ChangeCell (GroundPlacementEntry entry, Point worldCell) {
		if (spawnGrid == null) {
			return;
		}
		// Despawns the entry's previous contents before the entry is rebound to the new cell.
		HideCell(entry);
		entry.worldPt = worldCell;

		Vector2 cellCenter = PositionForCell(worldCell);
		entry.root.position = cellCenter.XYZ().SetZ(0);

		var territory = GetSubterritory (cellCenter);
		var terrainConf = territoryConfig.Get(territory);

		Point spawnGridPt = spawnGrid.GetCellPt (gridCoords.GetCellCenter(worldCell));
		TerritoryTile contents;
		if (spawnGrid.IsWithinGrid (spawnGridPt)) {
			contents = spawnGrid.GetContents (spawnGridPt);
		} else {
			DebugPlus.DrawTick (gridCoords.GetCellCenter(worldCell), Color.red, 10, 60, 0);
			contents = GetEmptyWaterTile (spawnGridPt);
		}

		// A missing tile or piece layout is treated as all centre pieces.
		var terrains = contents != null && contents.groundTiles != null
			? contents.groundTiles
			: new[,] {
				{ FourPieceTile.Center, FourPieceTile.Center },
				{ FourPieceTile.Center, FourPieceTile.Center },
			};

		if (entry.spawnedGround == null)
			entry.spawnedGround = new List<Transform>(4);
		entry.spawnedGround.Clear();
		// One generator serves all four sub-tiles in order, so adding or removing a draw shifts
		// every later pick, flip and rotation in the cell.
		var rng = Rng.Create(worldCell, baseSeed);
		// With tileSize 12 this is (-6, -6), which moves the origin from the cell centre to its
		// corner.
		Vector2 worldOffset = new Vector2(-1, -1) * (tileSize / 2f);
		for (int subTileX = 0; subTileX < 2; subTileX++) {
			for (int subTileZ = 0; subTileZ < 2; subTileZ++) {
				// 2x2 grid of groundSubTiles per tile
				var subtileTerrainConf = terrainConf;
                // A non-zero territory ID override lets a single sub-tile use another territory's
                // tags and heights.
                if(contents != null && contents.groundTileAssets != null && contents.groundTileAssets [subTileX, subTileZ].territoryIDOverride != 0) {
					subtileTerrainConf = territoryConfig.Get(contents.groundTileAssets [subTileX, subTileZ].territoryIDOverride);
                }
				
				// An asset ID stored in the tile wins. Otherwise a bottom piece is drawn from the
				// cliff tag for edge pieces, or from the ground tag for centre pieces.
				GroundAsset foundAsset = null;
				if(contents != null && contents.groundTileAssets != null)
				{
					foundAsset = GroundAssetsWrapper.ByID.GetDefault(contents.groundTileAssets [subTileX, subTileZ].ID, null);
				}

				if (foundAsset == null) {
					Tuple<string, FourPieceTile> tileKey = Tuple.Create(subtileTerrainConf.cliffTag, terrains[subTileX, subTileZ]);
					if (terrains[subTileX, subTileZ] == FourPieceTile.Center) {
						tileKey = Tuple.Create(subtileTerrainConf.groundTag, terrains[subTileX, subTileZ]);
					}
					var bottomPieces = GroundAssetsWrapper.BottomPieces.GetDefault(tileKey, s_emptyGroundAssets);
	
					if (bottomPieces.Count == 0) {
						// A "_none_" tag means no piece is wanted, so a missing match is skipped
						// without logging.
						if (tileKey.Item1 != "_none_")
							Jot.Error ("No ground asset found for", tileKey);
						continue;
					}
					foundAsset = bottomPieces.Choose(ref rng);
				}
				// Drawn even when the asset config later disables flipping, which keeps the
				// generator sequence the same.
				var doFlip = rng.GetNextBool();

				var offsetZ = 0f;
				var angle = 0f;
                var groundHeight = subtileTerrainConf.groundBaseHeight.Value;

                // Centre pieces sit at floor height with a random quarter-turn, and edge pieces
                // sit at base height.
                if(terrains[subTileX, subTileZ]==FourPieceTile.Center)
                {
                    angle = 90 * rng.GetNext(4);
                    groundHeight = subtileTerrainConf.groundFloorHeight.Value;
                }   

				// Per-asset config can cancel the flip; a randomRotation range of 0 to 0 cancels
				// the random quarter-turn.
				var groundAssetConfig = sbConfig.groundAssetConfigs.Get (foundAsset.name);
				if (groundAssetConfig != null) {
					if (!groundAssetConfig.canFlipX) {
						doFlip = false;
					}
					var r = groundAssetConfig.randomRotation as Range;
					if (r != null) {
						if (r.Start == 0 && r.End == 0) {
							angle = 0;
						}
					}
				}
				// Adds the turn that orients an edge piece for its sub-tile position.
				angle += FourPieceTileUtils.GetTileRotation (subTileX, subTileZ, terrains [subTileX, subTileZ]);


				var scale = FourPieceTileUtils.GetTileScale(terrains [subTileX, subTileZ], doFlip).XYZ1();
				var result = SpawnGroundAsset(foundAsset, entry.root);
				var baseTransform = result.Item1;
				var enitityForMaterials = result.Item2;
				// An asset with neither prefab nor mesh comes back as nulls and is skipped.
				if (baseTransform == null || enitityForMaterials == null) {
					continue;
				}


				// A stored rotation replaces the computed angle and resets scale to one, which
				// drops any flip or tile scale. A stored non-zero scale then replaces that.
				if(contents != null && contents.groundTileAssets != null && contents.groundTileAssets [subTileX, subTileZ].rotation.HasValue) {
					angle = contents.groundTileAssets [subTileX, subTileZ].rotation.Value;
					scale = Vector3.one;
				}

				if(contents != null && contents.groundTileAssets != null && contents.groundTileAssets [subTileX, subTileZ].scale.sqrMagnitude > 0) {
					scale = contents.groundTileAssets [subTileX, subTileZ].scale.XYZ1();
				}

				enitityForMaterials.localRotation = baseTransform.localRotation * Quaternion.AngleAxis (angle, new Vector3 (0, 0, 1));
				// Default centres are in half-tile units: with tileSize 12, sub-tile (0,0) gives
				// (3,3), and adding the offset puts it at (-3,-3) from the cell centre.
				Vector2 subTileOffset = new Vector2(subTileX + 0.5f, subTileZ + 0.5f) * (tileSize / 2f);
				if(contents != null && contents.groundTileAssets != null) {
					// Stored positions use the same half-tile units, so (1,1) maps to (6,6) and
					// lands on the cell centre.
					subTileOffset = contents.groundTileAssets [subTileX, subTileZ].position * (tileSize / 2);
				}
				enitityForMaterials.localPosition = (worldOffset + subTileOffset).XYZ().SetZ(groundHeight);
				enitityForMaterials.localScale = baseTransform.localScale.MulPointwise(scale);
				
				entry.spawnedGround.Add (enitityForMaterials);
			}
		}

		//decorations (trees, bushes, etc)
		if(contents != null && contents.groundScatterAssets!=null) {
			for (int i = 0; i < contents.groundScatterAssets.Count; i++) {
				var scatterAsset = contents.groundScatterAssets [i];

				var subtileTerrainConf = terrainConf;
				if(scatterAsset.territoryIDOverride != 0) {
					subtileTerrainConf = territoryConfig.Get(scatterAsset.territoryIDOverride);
				}
					
				GroundAsset foundAsset = GroundAssetsWrapper.ByID.GetDefault (scatterAsset.ID, null);

				if (foundAsset == null) {
					continue;
				}

				var result = SpawnGroundAsset(foundAsset, entry.root);
				var baseTransform = result.Item1;
				var enitityForMaterials = result.Item2;
				if (enitityForMaterials == null && baseTransform == null) {
					continue;
				}

				// Full-precision decorations take a world position and rotation as stored and keep
				// the template scale. Others are placed in half-tile units at the territory's
				// floor height.
				if (scatterAsset.isFullPrecision) {
					enitityForMaterials.rotation = baseTransform.localRotation * Quaternion.AngleAxis (scatterAsset.rotation.Value, new Vector3 (0, 0, 1));
					enitityForMaterials.position = scatterAsset.position;
					enitityForMaterials.localScale = baseTransform.localScale;
				} else {
					enitityForMaterials.localRotation = baseTransform.localRotation * Quaternion.AngleAxis (scatterAsset.rotation.GetValueOrDefault(), new Vector3 (0, 0, 1));
					Vector3 subTileOffset = scatterAsset.position * (tileSize / 2);
					enitityForMaterials.localPosition = worldOffset.XYZ() + subTileOffset + new Vector3(0,0, subtileTerrainConf.groundFloorHeight.Value);

					if (scatterAsset.scale.sqrMagnitude > 0) {
						enitityForMaterials.localScale = baseTransform.localScale.MulPointwise (scatterAsset.scale.XYZ1 ());
					} else {
						enitityForMaterials.localScale = baseTransform.localScale;

					}

				}

				entry.spawnedDecorations.Add (enitityForMaterials);
			}
		}

		// Walls are placed last, using the tile's territory config rather than any per-sub-tile
		// override.
		PlaceWalls (contents, terrainConf, entry, worldCell);
	}

	/// <summary>
	/// Treats the walls array as square, sized by its first dimension. Each true sub-cell gets a
	/// collider from the "Walls" pool and, unless the tag is "Invisible", a visible wall from the
	/// ground pool. HideCell despawns each list back to the matching pool.
	/// </summary>
	protected void PlaceWalls(TerritoryTile contents, TerritoryTileConfig terrainConf, GroundPlacementEntry entry, Point worldCell) {
		if (contents == null || contents.walls == null) {
			return;
		}
		var subDivisions = contents.walls.GetLength (0);

		var pool = PoolManager.Pools["Walls"];
		float cellDiameter = tileSize / subDivisions;
		if (entry.spawnedWallColliders == null)
			entry.spawnedWallColliders = new List<Transform>(subDivisions * subDivisions);
		if (entry.spawnedWalls == null)
			entry.spawnedWalls = new List<Transform>(subDivisions * subDivisions);
		for (int subTileX = 0; subTileX < subDivisions; subTileX++) {
			for (int subTileZ = 0; subTileZ < subDivisions; subTileZ++) {
				if (!contents.walls [subTileX, subTileZ]) {
					continue;
				}
				// Each wall has its own generator seed, so one wall's draws do not affect
				// another's.
				var rng = Rng.Create (worldCell.x, worldCell.y, subTileX, subTileZ + 348953);
				// With 2 subdivisions and tileSize 12, sub-cell (0,0) maps to (-3,-3) and (1,1)
				// maps to (3,3).
				Vector2 subTilePosition = new Vector2 (subTileX, subTileZ) - Vector2.one * 0.5f * subDivisions + new Vector2 (0.5f, 0.5f);
				subTilePosition = subTilePosition * tileSize / subDivisions;
				var worldSpacePositionOfPiece = entry.root.TransformPoint (subTilePosition);
				Transform wallCollider = pool.Spawn(WallColliderPrefab, worldSpacePositionOfPiece, entry.root.rotation, entry.root);
				wallCollider.localRotation = Quaternion.identity;
				// Scales the collider to one sub-cell: 6 when tileSize is 12 and there are 2
				// subdivisions.
				wallCollider.localScale = WallColliderPrefab.localScale * cellDiameter;
				entry.spawnedWallColliders.Add(wallCollider);

				var wallTag = terrainConf.wallTag;
				// "Invisible" walls keep their collider but get no visible piece.
				if (wallTag == "Invisible") {
					continue;
				}
				var wallAssets = GroundAssetsWrapper.WallPieces.GetDefault(wallTag, s_emptyGroundAssets);
				if (wallAssets == null || wallAssets.Count == 0) {
					Jot.Error ("No walls found for", wallTag, "in territory", terrainConf.name);
					continue;
				}

				var foundAsset = wallAssets.PickRandomWeighted (GetAssetWeight, ref rng);

				var result = SpawnGroundAsset(foundAsset, entry.root);
				var baseTransform = result.Item1;
				var enitityForMaterials = result.Item2;
				if (enitityForMaterials == null && baseTransform == null) {
					continue;
				}
				// Height is base (20 by default) plus R·u − R/2. For u in [−0.5, 0.5] and R = 4,
				// this gives 16 to 20, so the randomness only lowers walls. Rotation follows the
				// same pattern in degrees.
				enitityForMaterials.position = worldSpacePositionOfPiece.SetZ (terrainConf.wallBaseHeight.GetValueOrDefault(20f)
						+ terrainConf.wallHeightRandomness.GetValueOrDefault()*rng.GetNextFloat(-0.5f,0.5f)-terrainConf.wallHeightRandomness.GetValueOrDefault()/2f);
				enitityForMaterials.localRotation = baseTransform.localRotation * Quaternion.AngleAxis (terrainConf.wallRotationRandomness.GetValueOrDefault()*rng.GetNextFloat(-0.5f,0.5f)-terrainConf.wallRotationRandomness.GetValueOrDefault()/2f, new Vector3 (0, 0, 1));
				// Mirrors each wall on x and y independently at random.
				enitityForMaterials.localScale = baseTransform.localScale.MulPointwise(new Vector3 (rng.GetNextBool () ? -1 : 1, rng.GetNextBool () ? -1 : 1, 1));
				entry.spawnedWalls.Add (enitityForMaterials);
			}
		}
	}

	/// <summary>
	/// Weight for PickRandomWeighted; an asset without config weighs 1.
	/// </summary>
	private float GetAssetWeight(GroundAsset a) {
		var cfg = sbConfig.groundAssetConfigs.Get (a.name);
		if (cfg == null) {
			return 1;
		}
		return cfg.weight;
	}

	TerritoryTileConfigContainer territoryConfig;

	SpawnPool pool;
	SBConfig sbConfig;

	/// <summary>
	/// Returns the template transform and the pooled instance. Callers combine their own rotation
	/// and scale with the template's local values before overwriting the instance's. Mesh-only
	/// assets reuse GenericPrefab and get their mesh swapped in.
	/// </summary>
	protected Tuple<Transform, Transform> SpawnGroundAsset(GroundAsset asset, Transform root) {
		if (asset.prefabAsset != null) {
			var instance =  pool.Spawn(asset.prefabAsset, root);
			return Tuple.Create(asset.prefabAsset.transform, instance);
		} else if (asset.meshAsset != null) {
			var instance = pool.Spawn(GenericPrefab, root);
			instance.GetComponent<MeshFilter>().sharedMesh = asset.meshAsset;
			return Tuple.Create(GenericPrefab.transform, instance);
		} else {
			if(!CommandLine.IsAutopilotHeadless)
				Jot.Error ("Not sure what to do with non-mesh and non-prefab ground asset", asset.name);
			return Tuple.Create((Transform)null, (Transform)null);
		}
	}


	protected override void Update() {
		base.Update ();
	}

	/// <summary>
	/// Ground pieces, walls and decorations go back to the ground pool and colliders to the "Walls"
	/// pool, which matches how they were spawned. The lists are cleared so ChangeCell can refill
	/// them.
	/// </summary>
	protected override void HideCell (GroundPlacementEntry entry) {

		if (entry.spawnedGround != null) {
			for (int i = 0; i < entry.spawnedGround.Count; i++) {
				pool.Despawn(entry.spawnedGround[i]);
			}
			entry.spawnedGround.Clear();
		}

		var wallPool = PoolManager.Pools["Walls"];
		if (entry.spawnedWallColliders != null) {
			for (int i = 0; i < entry.spawnedWallColliders.Count; i++) {
				wallPool.Despawn(entry.spawnedWallColliders[i]);
			}
			entry.spawnedWallColliders.Clear();
		}

		if (entry.spawnedWalls != null) {
			for (int i = 0; i < entry.spawnedWalls.Count; i++) {
				pool.Despawn(entry.spawnedWalls[i]);
			}
			entry.spawnedWalls.Clear();
		}

		if (entry.spawnedDecorations != null) {
			for (int i = 0; i < entry.spawnedDecorations.Count; i++) {
				pool.Despawn(entry.spawnedDecorations[i]);
			}
			entry.spawnedDecorations.Clear();
		}
	}

	/// <summary>
	/// Cells that are already built need no per-frame work.
	/// </summary>
	protected override void UpdateCell (GroundPlacementEntry entry, Point worldCell) {
	}

	// Updates the given bucket based on the given world position
	public void RefreshPosition(Vector2 worldPos)
	{
		// Does nothing before the grid coordinates exist, that is, before Init has run.
		if (gridCoords == null) {
			return;
		}
		Point cellPt = gridCoords.GetCellPt(worldPos);
		RefreshCell(new Point(cellPt.x, cellPt.y));
	}
}
