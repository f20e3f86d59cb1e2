/*
 * Per-object shadow settings, plus one static toggle shared by every Shadow.
 */
using UnityEngine;

namespace Composites
{
	[ExecuteInEditMode]
	public class Shadow : MonoBehaviour
	{
		public GameObject shadowObject;
		public Color shadowColor = Color.black;
		public float shadowOffset = 0.1f;
		public static bool ShadowOn = true;
	}
}
