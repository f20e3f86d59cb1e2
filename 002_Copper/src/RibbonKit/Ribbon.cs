/*
 * Models a ribbon as a list of nodes, each a centre with a unit side normal and separate left and
 * right widths, and turns the list into a flat strip mesh. The static helpers work in stages:
 * normals from tangents, cumulative distances, U along the length, V across it, an optional relax
 * pass that untangles crossing edges, then RenderRibbonMesh. Because RibbonNode is a struct, every
 * helper copies a node out, edits it and writes it back into the list; editing only the copy would
 * change nothing.
 */
using UnityEngine;

using System.Collections.Generic;

namespace RibbonKit {
	using VeldeNia.Common;

	[System.Serializable]
	public struct RibbonNode {
		public Vector2 Position;
		public float LeftWidth;
		public float RightWidth;
		public Vector2 LeftNormal;
		public float U;
		[Range(0,2)]
		public float LeftV;
		[Range(0,2)]
		public float RightV;
		public Color Color;
		public float Distance;

		public RibbonNode(Vector2 pos, float leftWidth, float rightWidth) {
			this.Position = pos;
			this.LeftWidth = leftWidth;
			this.RightWidth = rightWidth;
			this.LeftNormal = Vector2.zero;
			this.U = 0.5f;
			this.LeftV = 0;
			this.RightV = 1;
			this.Color = Color.white;
			this.Distance = 0;
		}

		/// <summary>
		/// The left edge lies along LeftNormal and the right edge lies opposite it, so a zero
		/// normal collapses both edges onto Position.
		/// </summary>
		public Vector2 LeftPosition {
			get {
				return Position + LeftNormal*LeftWidth;
			}
		}
		public Vector2 RightPosition {
			get {
				return Position - LeftNormal*RightWidth;
			}
		}
	}


	public static class Ribbon {

		/// <summary>
		/// Averages the unit directions into and out of each node, then takes Left2D of that
		/// average. End nodes stand in for their missing neighbour, so only one direction counts
		/// there. Also fills Distance cumulatively.
		/// </summary>
		public static void SetLeftNormalsFromTangents( List<RibbonNode> nodes ) {
			for( int i=0;i<nodes.Count;i++ ) {
				RibbonNode node = nodes[i];
				RibbonNode prevNode = node;
				if( i > 0 ) {
					prevNode = nodes[i-1];
				}
				RibbonNode nextNode = node;
				if( i < nodes.Count-1 ) {
					nextNode = nodes[i+1];
				}

				Vector2 diff_1_0 = node.Position - prevNode.Position;
				float dist01 = diff_1_0.magnitude;
				Vector2 ndiff_1_0 = dist01 == 0 ? Vector2.zero : diff_1_0/dist01;

				node.Distance = i > 0 ? prevNode.Distance + dist01 : 0;
	
				Vector2 normdiff = 0.5f*((nextNode.Position-node.Position).normalized+ndiff_1_0);
				node.LeftNormal = normdiff.Left2D().normalized;

				nodes[i] = node;
			}
		}

		public static float GetTotalDistance(List<RibbonNode> nodes) {
			if( nodes.Count == 0 ) {
				return 0;
			}
			Vector2 prev = nodes[0].Position;
			float distance = 0;
			for( int i=1;i<nodes.Count;i++ ) {
				Vector2 next = nodes[i].Position;
				distance += Vector2.Distance(prev,next);
				prev=next;
			}
			return distance;
		}

		public static void SetDistances(List<RibbonNode> nodes) {

			if( nodes.Count == 0 ) {
				return;
			}
			RibbonNode node = nodes[0];
			node.Distance = 0;
			nodes[0] = node;

			Vector2 prev = node.Position;
			float distance = 0;
			for( int i=1;i<nodes.Count;i++ ) {
				node = nodes[i];
				distance += Vector2.Distance(prev,node.Position);
				node.Distance = distance;
				nodes[i]=node;
				prev = node.Position;
			}
		}

		public static void SetUFromDistance( List<RibbonNode> nodes, float multiplyBy = 1 ) {
			if( nodes.Count == 0 ) {
				return;
			}
			for( int i=0;i<nodes.Count;i++ ) {
				RibbonNode node = nodes[i];
				node.U = node.Distance*multiplyBy;
				nodes[i] = node;
			}
		}

		/// <summary>
		/// U runs from 0 at the first node to n at the last; for example, a total of 10, a node at
		/// 5 and n 2 give U 1. It reads Distance, so SetDistances must run first, and the last
		/// Distance must be positive.
		/// </summary>
		public static void SetU0N(List<RibbonNode> nodes, float n) {
			if( nodes.Count == 0 ) {
				return;
			}
			float total = nodes[nodes.Count-1].Distance;
			for( int i=0;i<nodes.Count;i++ ) {
				RibbonNode node = nodes[i];
				node.U = node.Distance/total*n;
				nodes[i] = node;
			}
		}


		/// <summary>
		/// With center 0.5, widths of 0.25 and multiplyBy 2, LeftV becomes 1 and RightV becomes 0.
		/// </summary>
		public static void SetVFromWidth( List<RibbonNode> nodes, float multiplyBy, float center = 0.5f ) {
			for( int i=0;i<nodes.Count;i++ ) {
				RibbonNode node = nodes[i];
				node.LeftV = center + node.LeftWidth*multiplyBy;
				node.RightV = center - node.RightWidth*multiplyBy;
				nodes[i] = node;
			}
		}

		public static void SetV01( List<RibbonNode> nodes ) {
			for( int i=0;i<nodes.Count;i++ ) {
				RibbonNode node = nodes[i];
				node.LeftV = 0;
				node.RightV = 1;
				nodes[i] = node;
			}
		}

		/// <summary>
		/// Measures distances itself instead of reading Distance, mapping U from 0 to 1 along the
		/// length.
		/// </summary>
		public static void SetUv01x01( List<RibbonNode> nodes ) {
			if( nodes.Count == 0 ) {
				return;
			}

			{
				RibbonNode node = nodes[0];
				node.U = 0;
				node.LeftV = 0;
				node.RightV = 1;
				nodes[0] = node;
			}

			float totalDist = GetTotalDistance( nodes );
			float distance = 0;
			for( int i=1;i<nodes.Count;i++ ) {
				RibbonNode node = nodes[i];
				RibbonNode prevNode = nodes[i-1];
				distance += Vector2.Distance(prevNode.Position, node.Position);

				node.U = distance/totalDist;
				node.LeftV = 0;
				node.RightV = 1;
				nodes[i] = node;
			}
		}

		/// <summary>
		/// Emits two vertices per node, left at the even index and right at the odd one, converting
		/// world positions into trf's local space. Each node after the first adds two triangles
		/// back to the previous pair, so 3 nodes give 6 vertices and 12 indices.
		/// </summary>
		public static void RenderRibbonMesh( List<RibbonNode> nodes, Transform trf, Mesh m ) {
			Vector3[] verts = StaticArrayPool.Get<Vector3>(nodes.Count*2);

			int[] tris = StaticArrayPool.Get<int>((verts.Length-2)*3);

			Vector2[] uvs = StaticArrayPool.Get<Vector2>(verts.Length);

			int len = nodes.Count;
			for( int i=0;i<len;i++ ) {
				RibbonNode node = nodes[i];
				int vidx = i*2;
				verts[vidx+0] = trf.InverseTransformPoint( node.Position + node.LeftNormal*node.LeftWidth );
				verts[vidx+1] = trf.InverseTransformPoint( node.Position - node.LeftNormal*node.RightWidth );

				uvs[vidx+0] = new Vector2( node.U, node.LeftV );
				uvs[vidx+1] = new Vector2( node.U, node.RightV );

				if( i == 0 ) { continue; }

				int tidx = (i-1)*2*3;
				tris[tidx+0] = vidx+0;
				tris[tidx+1] = vidx+1;
				tris[tidx+2] = vidx-1;

				tris[tidx+3] = vidx-1;
				tris[tidx+4] = vidx-2;
				tris[tidx+5] = vidx+0;
			}

			// Clearing first drops the old triangles before the new vertex array replaces the old
			// one.
			m.Clear();
			m.vertices = verts;
			m.triangles = tris;
			m.uv = uvs;

			Vector3[] norms = StaticArrayPool.Get<Vector3>(verts.Length);
			// Every normal faces -Z, treating the strip as flat in the XY plane.
			Vector3 norm = new Vector3(0,0,-1);
			for( int i=0;i<len;i++ ) {
				int vidx = i*2;
				norms[vidx+0] = norm;
				norms[vidx+1] = norm;
			}
			m.normals = norms;

			Color32[] colors = StaticArrayPool.Get<Color32>(verts.Length);
			for( int i=0;i<len;i++ ) {
				int vidx = i*2;
				Color32 col = nodes[i].Color;
				colors[vidx+0] = col;
				colors[vidx+1] = col;
			}
			m.colors32 = colors;

			m.RecalculateBounds();
		}

		/// <summary>
		/// Same layout as the transform overload, but positions are used as given; an empty list
		/// only clears the mesh.
		/// </summary>
		public static void RenderRibbonMesh( List<RibbonNode> nodes, Mesh m ) {
			if( nodes.Count == 0 ) {
				m.Clear();
				return;
			}

			Vector3[] verts = StaticArrayPool.Get<Vector3>(nodes.Count*2);

			int[] tris = StaticArrayPool.Get<int>((verts.Length-2)*3);

			Vector2[] uvs = StaticArrayPool.Get<Vector2>(verts.Length);

			int len = nodes.Count;
			for( int i=0;i<len;i++ ) {
				RibbonNode node = nodes[i];
				int vidx = i*2;


				verts[vidx+0] = node.Position + node.LeftNormal*node.LeftWidth;
				verts[vidx+1] = node.Position - node.LeftNormal*node.RightWidth;

				uvs[vidx+0] = new Vector2( node.U, node.LeftV );
				uvs[vidx+1] = new Vector2( node.U, node.RightV );

				if( i == 0 ) { continue; }

				int tidx = (i-1)*2*3;
				tris[tidx+0] = vidx+0;
				tris[tidx+1] = vidx+1;
				tris[tidx+2] = vidx-1;

				tris[tidx+3] = vidx-1;
				tris[tidx+4] = vidx-2;
				tris[tidx+5] = vidx+0;
			}

			m.Clear();
			m.vertices = verts;
			m.triangles = tris;
			m.uv = uvs;

			Vector3[] norms = StaticArrayPool.Get<Vector3>(verts.Length);
			Vector3 norm = new Vector3(0,0,-1);
			for( int i=0;i<len;i++ ) {
				int vidx = i*2;
				norms[vidx+0] = norm;
				norms[vidx+1] = norm;
			}
			m.normals = norms;

			Color32[] colors = StaticArrayPool.Get<Color32>(verts.Length);
			for( int i=0;i<len;i++ ) {
				int vidx = i*2;
				Color32 col = nodes[i].Color;
				colors[vidx+0] = col;
				colors[vidx+1] = col;
			}
			m.colors32 = colors;

			m.RecalculateBounds();
		}

		/// <summary>
		/// Untangles crossing edges over at most steps rounds and stops early once a round changes
		/// nothing. From the second round on, interior normals are blended 70/30 with the average
		/// of an 11-node window clamped at the ends. The first and last nodes are never written.
		/// </summary>
		public static void Relax( List<RibbonNode> nodes, int steps = 10 ) {
			int len = nodes.Count;

			for( int i_step=0;i_step<steps; i_step++ ) {
				bool worked = false;

				if( i_step > 0 ) {
					for( int i=2; i<len-2; i++ ) {
						Vector2 avg = Vector2.zero;
						for( int j=i-5;j<=i+5;j++ ) {
							int jj = IntClamp( j, 0, len-1 );
							avg += nodes[jj].LeftNormal;
						}
						avg = avg / 11;
						RibbonNode node = nodes[i];
						node.LeftNormal = (node.LeftNormal*0.7f + 0.3f*avg).normalized;

						nodes[i] = node;
					}
				}

				for( int i=1;i<len-1; i++ ) {
					RibbonNode prev = nodes[i-1];
					RibbonNode node = nodes[i];
					// When LineSide puts the right edge on the negative side of the line from this
					// centre to the previous right edge, the normal is pulled 90% toward the
					// direction from that edge point to this centre. The previous normal moves 10%
					// toward this one.
					if( node.RightPosition.LineSide( node.Position, prev.RightPosition ) < 0 ) {
						worked = true;
						Vector2 newPrevLeftNorm = prev.LeftNormal*0.9f + 0.1f*node.LeftNormal;
						node.LeftNormal = node.LeftNormal*0.1f + 0.9f*(-(prev.RightPosition-node.Position).normalized);
						prev.LeftNormal = newPrevLeftNorm.normalized;

						if( i > 1 ) { nodes[i-1] = prev; }
						nodes[i] = node;
					}
				}

				for( int i=1;i<len-1; i++ ) {
					RibbonNode prev = nodes[i-1];
					RibbonNode node = nodes[i];
					// Mirror check for the left edges, with an even 50/50 blend toward the
					// direction from this centre to the previous left edge point.
					if( node.LeftPosition.LineSide( node.Position, prev.LeftPosition ) > 0 ) {
						worked = true;
						Vector2 newPrevLeftNorm = prev.LeftNormal*0.5f + 0.5f*node.LeftNormal;
						node.LeftNormal = node.LeftNormal*0.5f + 0.5f*((prev.LeftPosition-node.Position).normalized);
						prev.LeftNormal = newPrevLeftNorm.normalized;

						if( i > 1 ) { nodes[i-1] = prev; }
						nodes[i] = node;
					}
				}

				if( !worked ) {
					break;
				}
			}
		}

		static int IntClamp(int var, int low, int high) {
			if( var < low ) { return low; }
			if( var > high ) { return high; }
			return var;
		}
	}
}
