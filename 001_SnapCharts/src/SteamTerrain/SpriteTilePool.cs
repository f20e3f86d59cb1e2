/*
 * Holds terrain rendering helpers. SpritePool reuses instances of one prefab, keeping inactive
 * ones in a list used as a stack. Spawn reactivates the most recently despawned element or
 * instantiates a new one, and Despawn deactivates an element and pushes it back.
 * TileNeighborhoodEnumComparer keys neighborhood dictionaries, and TileNeighborhood maps which of
 * four sides have neighbors to a neighborhood value.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace SteamTerrain {

	//these are elements in a SpritePool
	public class SpritePoolElement {
		public Transform transform;
		public GameObject gameObject;
		public SpriteRenderer spriteRenderer;
	}

	public class SpritePool {
		Transform prefab;
		List<SpritePoolElement> despawned; // we store the non transform so we can avoid the unity call

		/// <summary>
		/// Spawns minus Despawns is the number currently out. Example: preload 4, then 6 spawns
		/// with no despawns, gives Creates 6, since the last two spawns find the pool empty.
		/// </summary>
		public int Spawns = 0;
		public int Despawns = 0;
		public int Creates = 0;
		public SpritePool(Transform pooledPrefab, int preload) {
			prefab = pooledPrefab;
			despawned = new List<SpritePoolElement>();
			for (int i = 0; i < preload; i++) {
				var t = Create();
				t.gameObject.SetActive(false);
				despawned.Add(t);
			}
		}

		public SpritePoolElement Spawn() {
			Spawns++;
			// An empty pool grows rather than failing, and the new instance gets no SetActive
			// call.
			if(despawned.Count == 0) {
				return Create();
			}

			// Taking from the end avoids shifting the remaining elements.
			var i = despawned.Count-1;
			var t = despawned[i];
			despawned.RemoveAt(i);
			t.gameObject.SetActive(true);

			return t;
		}

		/// <summary>
		/// An element despawned twice is added twice, so later Spawn calls can return it twice.
		/// </summary>
		public void Despawn(SpritePoolElement elt) {
			Despawns++;
			elt.gameObject.SetActive(false);
			despawned.Add(elt);
		}

		SpritePoolElement Create() {
			Creates++;
			// Instantiated with no parent, so each instance sits at the scene root.
			Transform t = GameObject.Instantiate<Transform>(prefab);
			SpritePoolElement elt = new SpritePoolElement();
			elt.transform = t;
			elt.gameObject = t.gameObject;
			// Null if the prefab has no SpriteRenderer.
			elt.spriteRenderer = t.GetComponent<SpriteRenderer>();
			return elt;
		}
	}

	/// <summary>
	/// Used by SpriteAssetContainer for its neighborhood dictionaries; equality and hashing go by
	/// the underlying int value.
	/// </summary>
	public class TileNeighborhoodEnumComparer : IEqualityComparer<TileNeighborhoodEnum> {
		public bool Equals(TileNeighborhoodEnum a, TileNeighborhoodEnum  b)
		{
			return (a == b);
		}
	
		public int GetHashCode(TileNeighborhoodEnum obj)
		{
			return (int)obj;
		}
	}

	public static class TileNeighborhood {
		const int LEFT = 1;
		const int TOP = 2;
		const int BOTTOM = 4;
		const int RIGHT = 8;

		/// <summary>
		/// Each true side sets one bit, giving an index from 0 to 15; e.g. left and top give 1|2 =
		/// 3, which is TopLeft.
		/// </summary>
		public static TileNeighborhoodEnum GetNeighborhood(bool left, bool top, bool bottom, bool right) {
			int index = 0;
			if (left) index |= LEFT;
			if (top) index |= TOP;
			if (bottom) index |= BOTTOM;
			if (right) index |= RIGHT;
			switch (index) {
				case 0: return TileNeighborhoodEnum.Empty;
				case LEFT: return TileNeighborhoodEnum.InsideLeft;
				case TOP: return TileNeighborhoodEnum.InsideTop;
				case TOP|LEFT: return TileNeighborhoodEnum.TopLeft;
				case BOTTOM: return TileNeighborhoodEnum.InsideBottom;
				case BOTTOM|LEFT: return TileNeighborhoodEnum.BottomLeft;
				// Two opposite sides give the split values, which
				// SpriteAssetContainer.GetNeighborhood never returns.
				case BOTTOM|TOP: return TileNeighborhoodEnum.SplitTopBottom;
				// With three sides set, the result is Outside toward the side opposite the missing
				// one, e.g. a missing right side gives OutsideLeft.
				case BOTTOM|TOP|LEFT: return TileNeighborhoodEnum.OutsideLeft;
				case RIGHT: return TileNeighborhoodEnum.InsideRight;
				case RIGHT|LEFT: return TileNeighborhoodEnum.SplitLeftRight;
				case RIGHT|TOP: return TileNeighborhoodEnum.TopRight;
				case RIGHT|TOP|LEFT: return TileNeighborhoodEnum.OutsideTop;
				case RIGHT|BOTTOM: return TileNeighborhoodEnum.BottomRight;
				case RIGHT|BOTTOM|LEFT: return TileNeighborhoodEnum.OutsideBottom;
				case RIGHT|BOTTOM|TOP: return TileNeighborhoodEnum.OutsideRight;
				case RIGHT|BOTTOM|TOP|LEFT: return TileNeighborhoodEnum.Center;
			}

			// All 16 index values have a case above; this return only closes the method.
			return TileNeighborhoodEnum.Empty;
		}
	}
}
