/*
 * Moves a demo plane object along a Catmull-Rom spline through five fixed control points, turning
 * it to face its direction of travel and banking it into turns. An on-screen panel lets the user
 * pick which pooled prefab is attached to it. Awake instantiates the pools prefab, and Start
 * creates the plane parent and the spline. Each Update then repositions the parent and resets the
 * camera tilt. Buttons in OnGUI call SelectPrefab, which swaps the single displayed instance under
 * the parent and refreshes the cached sprite renderers that SetTintColor writes to.
 */
using UnityEngine;
using PathologicalGames;
using System.Collections.Generic;
using VeldeNia.Common;

public class ArtDemoScript : MonoBehaviour
{
	/// <summary>
	/// All control points are offsets from this point, so moving it shifts the whole path.
	/// </summary>
	private static Vector2 Center = new Vector2(0, 37);

	/// <summary>
	/// Once Center's y of 37 is added, the five points span x from -6 to 6 and y from 33 to 41.
	/// </summary>
	private static Vector2[] ControlPoints = new[]
	{
		Center + new Vector2(0f, 4),
		Center + new Vector2(-6, 0),
		Center + new Vector2(0f, -4),
		Center + new Vector2(0, 0),
		Center + new Vector2(6, 2),
	};

	public Material HSLCMaterial;
	public GameObject PoolsPrefab;

	Vector2 m_scrollPos;
	Vector2 m_scrollPos2;

	/// <summary>
	/// Parent that carries the path motion; spawned prefabs are attached under it, so they follow
	/// its position and rotation.
	/// </summary>
	GameObject m_demoPlaneParent;

	private List<SpriteRenderer> m_planeSprites = new List<SpriteRenderer>();

	/// <summary>
	/// Remembered so the displayed instance is despawned back into the pool it came from, since
	/// planes and items come from different pools.
	/// </summary>
	SpawnPool m_displayedPool;
	Transform m_displayedPrefab;
    CatmullRom m_spline;
	public float BankMax = 30f;
	public float BankStrength = 0.5f;
	/// <summary>
	/// Carried between frames so the roll eases toward its target instead of jumping.
	/// </summary>
	private float smoothedBank = 0f;
	  
	void Awake()
	{
		// OnGUI reads the Planes and Items pools from PoolManager, so the pools object is created
		// here, before any GUI pass.
		Instantiate(PoolsPrefab);
    }

	// Use this for initialization
	void Start()
	{
		// create plane node if one does not exist
		if (m_demoPlaneParent == null)
		{
            m_demoPlaneParent = new GameObject("DemoPlane");
		}

        m_spline = new CatmullRom(ControlPoints);

    }

    // Update is called once per frame
    void Update()
	{
        // make sure plane node still exists
        if (m_demoPlaneParent == null)
		{
			// Every later step writes to the parent's transform, so all motion stops once it is
			// destroyed.
			return;
		}

        m_spline.DebugDraw(Color.red);

        // Three samples a small step apart give two successive direction vectors; the change in
        // their heading angle measures how sharply the path turns here.
        float dt = 0.01f;
		float t = Time.time * 0.7f;
        Vector2 p = m_spline.Interp(t);
        Vector2 p1 = m_spline.Interp(t + dt);
        Vector2 dv1 = p1 - p;
		Vector2 p2 = m_spline.Interp(t + dt * 2);
		Vector2 dv2 = p2 - p1;

		float deltaAngle = dv2.Angle2D() - dv1.Angle2D();
		// With the defaults BankMax 30 and BankStrength 0.5, the turn is scaled by 15: a heading
		// change of 1 gives 15, and a change of 3 gives 45, which is clamped to 30.
		float targetBank = Mathf.Clamp(deltaAngle * BankStrength * BankMax, -BankMax, BankMax);
		smoothedBank = smoothedBank.MovingAvg(targetBank, 0.3f);

		m_demoPlaneParent.transform.position = p;
		// Heading is the angle of travel around the Z axis; the bank rotation sits on the right of
		// the product, so it is applied in the frame already turned to that heading.
		m_demoPlaneParent.transform.rotation = Quaternion.AngleAxis((p1 - p).normalized.Angle2D(), Vector3.forward) * Quaternion.AngleAxis(-smoothedBank, Vector3.left);

		UpdateCamera();

	}

	void SetTintColor()
	{
		Color c = new Color(1.0f, 1.0f, 1.0f, Mathf.Sin(Time.time * 10));
		// One block is reused, and reading each renderer's current block first keeps its other
		// per-renderer overrides before the tint is set.
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		for (int i = 0; i < m_planeSprites.Count; ++i)
		{
			SpriteRenderer sr = m_planeSprites[i];
			sr.GetPropertyBlock(block);
			block.SetColor("_AddTint", c);
			sr.SetPropertyBlock(block);
		}
	}

	void UpdateCamera()
	{
		// camera orbit settings
		int orbitAngle = -45;

		// Only rotation is set, to 45 degrees about X; the camera's position is left untouched.
		Camera.main.transform.rotation = Quaternion.AngleAxis(orbitAngle, Vector3.right);
	}

	void SelectPrefab(SpawnPool pool, string key)
	{
		Transform prefab = pool.prefabs[key];

		// Remove displayed prefab from display
		if (m_displayedPrefab != null)
		{
			m_displayedPrefab.parent = null; // hacking the parent needing to be null when despawning;
			m_displayedPool.Despawn(m_displayedPrefab);
			m_displayedPrefab = null;
		}

		m_displayedPool = pool;
		m_displayedPrefab = pool.Spawn(prefab, m_demoPlaneParent.transform);
		m_displayedPrefab.localPosition = Vector3.zero;
		m_displayedPrefab.localRotation = Quaternion.AngleAxis(-90, Vector3.forward);

		// Cleared so the list holds only renderers found in this search, not those of the
		// despawned instance.
		m_planeSprites.Clear();
		m_demoPlaneParent.transform.GetComponentsInChildrenBFS(m_planeSprites);
	}

	void OnGUI()
	{
		float width = 600;
		float height = Screen.height * 0.4f;

		// A 600-wide box centred horizontally, starting at 60 percent of screen height and taking
		// the remaining 40 percent, so it reaches the bottom edge.
		Rect r = new Rect(Screen.width * 0.5f - width * 0.5f, Screen.height * 0.6f, width, height);
		GUILayout.BeginArea(r, GUI.skin.box);

		GUILayout.BeginHorizontal();
		{
			GUILayout.BeginVertical();

			GUILayout.Label("Plane:");
			m_scrollPos = GUILayout.BeginScrollView(m_scrollPos, GUILayout.Width(width / 2), GUILayout.Height(height - 40));
			{
				SpawnPool pool = PoolManager.Pools["Planes"];
				GUILayout.BeginVertical();
				{
					// Keys are copied and sorted so the buttons keep a stable alphabetical order
					// every frame.
					List<string> keys = new List<string>(pool.prefabs.Keys);
					keys.Sort();

					foreach (string k in keys)
					{
						if (GUILayout.Button(k))
						{
							SelectPrefab(pool, k);
						}
					}
				}
				GUILayout.EndVertical();
			}
			GUILayout.EndScrollView();

			GUILayout.EndVertical();

			GUILayout.BeginVertical();

			GUILayout.Label("Item:");
			m_scrollPos2 = GUILayout.BeginScrollView(m_scrollPos2, GUILayout.Width(width / 2), GUILayout.Height(height - 40));
			{
				SpawnPool pool = PoolManager.Pools["Items"];
				GUILayout.BeginVertical();
				{
					List<string> keys = new List<string>(pool.prefabs.Keys);
					keys.Sort();

					foreach (string k in keys)
					{
						if (GUILayout.Button(k))
						{
							SelectPrefab(pool, k);
						}
					}
				}
				GUILayout.EndVertical();
			}
			GUILayout.EndScrollView();
			GUILayout.EndVertical();
		}
		GUILayout.EndHorizontal();

		GUILayout.EndArea();
	}
}
