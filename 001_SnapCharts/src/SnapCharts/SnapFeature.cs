using UnityEngine;

namespace SnapCharts {

	/// <summary>
	/// Render writes into shared arrays owned by the chart. An implementation must stay within
	/// NumVertices slots from vertOffset and NumTris from trisOffset, or it will overwrite the data
	/// of the next feature. The counts must be known before Render so the caller can size the
	/// arrays and work out each feature's offsets.
	/// </summary>
	public interface SnapFeature {

		/// <summary>
		/// The number of vertices the component uses.
		/// </summary>
		int NumVertices { get; }

		/// <summary>
		/// The number of triangles the component uses.
		/// </summary>
		int NumTris { get; }

		/// <summary>
		/// This method is called every time the chart is triggered to render based on its current state.
		/// The method should set all the mesh vertices and indices for the features.
		/// </summary>
		/// <param name="parent">The parent game object for the feature where the mesh will be created on.</param>
		/// <param name="config">The graph chart configuration.</param>
		/// <param name="verts">The vertex array that spans all categories. The current features data should start at the vertOffset.</param>
		/// <param name="vertOffset">The offset into the vert array to start filling in the current features data.</param>
		/// <param name="tris">The index array that spans all tris.</param>
		/// <param name="trisOffset">The offset into the tris array to start filling in the current features indices.</param>
		/// <param name="uvs">The Uv array that spans all tris.</param>
		/// <param name="uvsOffset">The offset into the UV array to start filling in the current features uv's.</param>
		/// <param name="colors">The color array that spans all tris.</param>
		/// <param name="colorsOffset">The offset into the colors array to start filling in the current features colors.</param>
		void Render(Transform parent, BarChartConfig config, Vector3[] verts, int vertOffset, int[] tris, int trisOffset, Vector2[] uvs, int uvsOffset, Color32[] colors, int colorsOffset);

	}
}
