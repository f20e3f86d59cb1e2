/*
 * Walks up from a RectTransform through its parents and returns the first Canvas found, checking
 * the transform itself first, or null if none is found.
 */
using UnityEngine;

namespace VeldeNia.Common {

	public static class RectTransformExtensions {

		public static Canvas GetRootCanvas(this RectTransform self) {
			Canvas canvas = null;

			while (true) {
				if (self == null) {
					break;
				}

				canvas = self.GetComponent<Canvas>();

				if (canvas != null) {
					break;
				}

				if (self.parent == null) {
					break;
				}

				// A parent that is a plain Transform casts to null, which ends the search on the
				// next pass.
				self = self.parent as RectTransform;
			}

			return canvas;
		}
	}
}
