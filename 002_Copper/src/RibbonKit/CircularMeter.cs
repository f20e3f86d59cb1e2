/*
 * Builds an arc-shaped ribbon mesh and keeps it current. RenderMesh places Segments nodes evenly
 * from StartAngle to EndAngle, in radians, with the width split equally on both sides. Ribbon then
 * fills distances and UVs and writes the mesh. In the editor outside play mode it rebuilds every
 * frame; in play it rebuilds only when dirty.
 */
using UnityEngine;
using UnityEngine.UI;

using System.Collections.Generic;

using VeldeNia.Common;

using RibbonKit;

namespace RibbonKit
{
	[ExecuteInEditMode]
	[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
	public class CircularMeter : MonoBehaviour {

		public float Radius = 4;
		public float Width = 1;
		public float StartAngle;
		public float EndAngle = 2*Mathf.PI;
		public float TextureDistance = 1;
		public Color MainColor = Color.white;

		public int Segments = 50;

		public bool IsRelative;

		List<RibbonNode> m_nodes = new List<RibbonNode>();
		Mesh m_mesh;
		bool m_dirty = true;

		void Awake() {
			m_mesh = GetComponent<MeshFilter>().mesh;
		}

		public void Refresh()
		{
			m_dirty = true;
		}

		float m_prevRadius = 4.0f;

		void RenderMesh() {

			if( this == null || gameObject == null ) {
				return;
			}
			if( transform == null ) {
				return;
			}
			var pos = transform.position;

			m_nodes.Clear();

			float diff = EndAngle-StartAngle;
			// When EndAngle is below StartAngle the nodes run the other way round, so the left
			// normal switches from -unit to unit.
			bool isRight = EndAngle < StartAngle;
			for( int i=0; i<Segments; i++ ) {
				float angle = StartAngle + i * (diff/(Segments-1));
				var unit = (Mathf.Rad2Deg * angle).FromAngle();
				Vector3 posb = unit*Radius;
				// In relative mode positions stay in local space for the plain renderer; otherwise
				// they are moved to world space and the transform overload converts them back.
				if( !IsRelative ) {
					posb += pos;
				}
				RibbonNode node = new RibbonNode(posb, Width/2.0f, Width/2.0f);
				node.LeftNormal = isRight ? unit : -unit;
				node.Color = MainColor;
				m_nodes.Add( node );
			}

			Ribbon.SetDistances(m_nodes);

			Ribbon.SetU0N( m_nodes, TextureDistance );
			Ribbon.SetV01(m_nodes);

			if( m_mesh == null ) {
				return;
			}
			if( IsRelative ) {
				Ribbon.RenderRibbonMesh( m_nodes, m_mesh );
			} else {
				Ribbon.RenderRibbonMesh( m_nodes, transform, m_mesh );
			}
		}

		private Color m_prevColor;

		/// <summary>
		/// Only changes to Radius and MainColor are noticed here; other fields need Refresh or
		/// RefreshNow in play mode.
		/// </summary>
		void Update() {
			if( m_prevRadius != Radius ) {
				m_dirty = true;
			} else if( m_prevColor != MainColor ) {
				m_dirty = true;
			}
			m_prevRadius = Radius;
			m_prevColor = MainColor;
			
			if(Application.isEditor && !Application.isPlaying)
			{
				RefreshNow();
			}
			else if(m_dirty)
			{
				RefreshNow();
			}
		}
		
		public void RefreshNow()
		{
			RenderMesh();
			m_dirty = false;
		}
	}
}
