using System.Collections.Generic;
using System.Linq;
using VeldeNia;
using VeldeNia.Common;
using SnapCharts;
using UnityEngine;

namespace TDYR
{
	public class SpawningTerritoryData
	{
		public Vector3 center;
		public float radius;
		public int territoryConfigIndex;
	}
	
	
    /// <summary>
    /// A territory is a set of points within the whole map that is associated with some set of spawning behaviours.
    /// Think of it as a map with distinct regions which differ by enemy types they allow.
    /// </summary>
    public class SpawningTerritory
    {
	    /// <summary>
	    /// Points within the grid which are associated with this spawning territory.
	    /// </summary>
	    public HashSet<Point> containingCellPoints = new HashSet<Point>();

	    private SpatialGrid<SpawningGridCell> grid;
	    
	    /// <summary>
	    /// Center of boundaries containing this spawning territory.
	    /// </summary>
	    public Vector3 center;

	    /// <summary>
	    /// These copies of center are set only in the constructor, so they drift from center once
	    /// ExtendToPoint moves it.
	    /// </summary>
	    public float _centerx = 0;
	    public float _centery = 0;
	    /// <summary>
	    /// Radius of the bounding circle that contains this territory.
	    /// </summary>
	    public float _radius;
	    
	    /// <summary>
	    /// The configuration this territory represents. Simplifies anything you need to know about territory.
	    /// </summary>
	    public TerritoryConfig territoryConfig;
	    
	    /// <summary>
	    /// Typical name of territories for considering between different territories.
	    /// </summary>
	    public string territoryConfigName;
	    
	    public int initialSpawnCount;

	    public static Dictionary<string, Color> territoryColors = new Dictionary<string, Color>();

	    private GameObject debugObject;
	    
	    public SpawningTerritory(SpatialGrid<SpawningGridCell> grid, float _radius, Vector3 _origin)
	    {
		    this.grid = grid;
		    this._radius = _radius;
		    this.center = _origin;
		    this._centerx = center.x;
		    this._centery = center.y;
	    }

		/// A [probably hack] for the levels we're doing - the spawning region probably won't provide what we want, eventually - so we'll need some
		///	sort of assist on how something better will be determined on a level-limited basis.
	    public float area
	    {
		    get
		    {
			    if (this.containingCellPoints != null && this.grid != null)
			    {
				    // The area is the number of cells times the area of one cell. For example, 12
				    // cells of size 2 give 48.
				    return grid.CellSize * grid.CellSize * containingCellPoints.Count;
			    }
				return 0;
		    }
	    }

	    public static void SetupTerritoryColors(TerritoryConfig[] territoryConfigs)
	    {
		    //this method implicitly treats registering new territory names as also happening
		    //in the same order on server and client

		    //hacking this to only get as many colors as we need, it could be an array of colors in the config
		    Color[] colors = new Color[]
		    {
			    Color.blue,
			    Color.green,
			    Color.cyan,
			    Color.grey,
			    Color.magenta,
			    Color.red,
			    Color.yellow,
			    Color.white
		    };

			// Colors are assigned once per process. Later calls with different configs are
			// ignored.
			if (territoryColors.Count > 0)
				return;

		    for (int i = 0; i < territoryConfigs.Length; i++)
		    {
			    var conf = territoryConfigs[i];
			    // Colors cycle every eight configs, are tinted 20% toward grey, and are drawn at
			    // 0.3 alpha.
			    territoryColors[conf.name] = Color.Lerp(colors[i % colors.Length], Color.grey, 0.2f).SetA(0.3f);
		    }
		}

	    public void SetupDebugVisualization(Transform parent)
	    {
		    if (debugObject == null)
		    {
			    debugObject = GameObject.Instantiate(GlobalPrefabContainer.Instance.spawnTerritoryPrefab, center,
				    Quaternion.identity);
			    debugObject.transform.SetParent(parent, false);
		    }

		    var cc2d = debugObject.GetComponent<CircleCollider2D>();
		    cc2d.radius = _radius;

		    var hbv = debugObject.GetComponent<HitboxViewer>();
		    Color color;
		    // Territories whose name has no registered color are drawn black.
		    if (territoryColors.TryGetValue(territoryConfigName, out color))
		    {
			    hbv.MainColor = color;
		    }
		    else
		    {
			    hbv.MainColor = Color.black;
		    }
		    hbv.Activate();

		    var r = hbv.viz.GetComponent<Renderer>();
		    r.sortingLayerName = "Default";
		    // A very low sorting order keeps the debug circle behind the game art.
		    r.sortingOrder = -5000;
	    }

	    /// <summary>
	    /// Returns a random point that lies within this territory. Useful for random enemy spawning.
	    /// </summary>
	    /// <returns>Position inside this territory.</returns>
	    public Vector3 GetRandomPointInside(ref Rng rng)
	    {
		    // An empty territory falls back to its center point.
		    if (containingCellPoints == null || containingCellPoints.Count == 0)
		    {
			    return center;
		    }

		    var randIndex = rng.GetNext(containingCellPoints.Count);
		    // Skip walks the set each call, so picking a cell costs time linear in the cell count.
		    var point = containingCellPoints.Skip(randIndex).First();

		    var rect = grid.GetCellRect(point);
		    var rx = rng.GetNextFloat(-1f, 1f);
		    var ry = rng.GetNextFloat(-1f, 1f);

		    // The offset spans half the cell size on each axis, so the point falls anywhere inside
		    // the chosen cell.
		    return rect.center + (rect.size / 2f).MulPointwise(new Vector2(rx, ry));
	    }

	    private static List<TerritoryConfig> tmpTerritoryConfigs = new List<TerritoryConfig>();
	    public static TerritoryConfig GetRandomTerritoryByElevation(ref Rng rng, float elevation, TerritoryConfig[] territoryConfigs)
	    {
		    tmpTerritoryConfigs.Clear();
		    foreach (var conf in territoryConfigs)
		    {
			    // The minimum elevation is inclusive and the maximum is exclusive. The list is
			    // static and shared, so this method is not reentrant.
			    if (elevation >= conf.minElevation && elevation < conf.maxElevation)
			    {
				    tmpTerritoryConfigs.Add(conf);
			    }
		    }

		    var idx = rng.GetNext(0, tmpTerritoryConfigs.Count);
		    var randomConfig = tmpTerritoryConfigs[idx];

		    return randomConfig;
	    }

	    public void AssignTerritoryConfig(TerritoryConfig config)
	    {
		    this.territoryConfig = config;
		    this.territoryConfigName = config.name;
	    }

	    /// <summary>
	    /// Extends boundaries of this spawning territory, so it includes point given.
	    /// </summary>
	    /// <param name="p">Point this territory should contain after calling this method.</param>
	    public void ExtendToPoint(Vector2 p)
	    {
		    var centerXY = center.XY();

		    MathPlus.ExtendCircleToContainPoint(ref centerXY, ref _radius, p);

		    center = new Vector3(centerXY.x, centerXY.y, center.z);
	    }

	    /// <summary>
	    /// Checks if given 2d location lies within spawning territory.
	    /// Note: this method assumes the territory grid was updated everytime
	    /// it changed.
	    /// </summary>
	    /// <param name="pt">Point to check.</param>
	    /// <returns>True if given point is associated with this territory.</returns>
	    public bool DoesOwnPoint(Vector3 pt)
	    {
		    var p = pt.XY();
		    foreach (var cellPoint in containingCellPoints)
		    {
			    // Each cell rect is tested with a 0.1 argument, so points near a cell edge can
			    // still count.
			    if (grid.GetCellRect(cellPoint, 0.1f).Contains(p))
			    {
				    return true;
			    }
		    }
		    return false;
	    }

	    /// <summary>
	    /// Assigns this territory to a point on the grid.
	    /// </summary>
	    /// <param name="point"></param>
	    public void AddPoint(Point point)
	    {
		    if (grid.IsWithinGrid(point))
		    {
			    containingCellPoints.Add(point);
		    }
		    else
		    {
			    Jot.Warn("Trying to add point", point, "to spawning territory but it is not within the grid so we ignore it.");
		    }
		    // The radius is recomputed even when the point was rejected.
		    RecalcRadius();
	    }

	    public void RemovePoint(Point point)
	    {
		    containingCellPoints.Remove(point);
		    RecalcRadius();
	    }

	    private void RecalcRadius()
	    {
		    // The circle starts at one cell's enclosing radius around the current center. It then
		    // only grows to take in each cell center, so the center can drift with each rebuild.
		    _radius = grid.CellEnclosingCircleRadius;
		    foreach (var p in containingCellPoints)
		    {
			    var pt = grid.GetCellCenter(p);
			    ExtendToPoint(pt);
		    }
	    }
    }
}
