/*
 * Holds a shared static flag and one Transform reference, with no behaviour.
 */
using UnityEngine;

namespace Composites
{
	[ExecuteInEditMode]
	public class Mirror : MonoBehaviour
	{
		public static bool MirrorOn = true;

		public Transform mirrorObject;
	}
}
