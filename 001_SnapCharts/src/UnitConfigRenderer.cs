/*
 * Editor gizmos for a UnitConfig. Collider sizes and offsets and gun mount offsets are multiplied
 * by artScale. The collider circle and rect are drawn in dark green, and each gun mount gets a
 * cyan arrow or firing arc.
 */
using UnityEngine;
using VeldeNia.Common;

// Draws deftile config collider onto its respective unit.
[ExecuteInEditMode]
public class UnitConfigRenderer : MonoBehaviour
{
	public UnitConfig config;

	void OnDrawGizmos()
	{
		if(this.config == null) return;

		Color centerColor = Color.Lerp(Color.green, Color.black, 0.2f).SetA(1.0f);
		Color itemColor = Color.Lerp(Color.cyan, Color.black, 0.2f).SetA(1.0f);

		// colliderX 0.5 with artScale 2 puts the center at x 1.
		Vector3 center = new Vector3(this.config.colliderX, this.config.colliderY, 0f) * this.config.artScale;

		// Circle.
		if(this.config.colliderRadius > 0)
		{
			float radius = this.config.colliderRadius * this.config.artScale;
			GizmosPlus.DrawCircle(center, radius, centerColor);
		}

		// Rect.
		if(this.config.colliderWidth > 0 && this.config.colliderHeight > 0)
		{
			// Width 4, height 2 and artScale 0.5 give a half size of (1, 0.5), so the rect spans 2
			// by 1 around the center.
			Vector2 halfSize = new Vector2(this.config.colliderWidth / 2f, this.config.colliderHeight / 2f) * this.config.artScale;
			Rect rect = new Rect(center.x - halfSize.x, center.y - halfSize.y, halfSize.x * 2f, halfSize.y * 2f);
			GizmosPlus.DrawRect(rect, centerColor);
		}

		// Gun mounts.
		if(this.config.gunMounts != null)
		{
			foreach(GunMountConfig gunMount in this.config.gunMounts)
			{
				Vector3 mountPos = new Vector3(gunMount.offset.x, gunMount.offset.y, 0) * this.config.artScale;
				Vector3 angleDir = Vector3Extensions.FromAngle(-gunMount.mountAngle + 90f);

				float decalWidth = 0.04f;
				float decalLength = decalWidth;
				// The mark length is 0.04 unless flashOffset is non-zero, and it is not scaled by
				// artScale.
				if(gunMount.flashOffset != 0f)
					decalLength = gunMount.flashOffset;

				if(gunMount.firingArc > 1f) // Arc.
				{
					// The edges sit half the arc either side of 90 minus mountAngle, so mountAngle
					// 0 with firingArc 60 gives 120 and 60. Arcs of 1 degree or less draw a
					// forward arrow instead.
					float min = -gunMount.mountAngle + 90f + (gunMount.firingArc / 2f);
					float max = -gunMount.mountAngle + 90f - (gunMount.firingArc / 2f);

					Vector3 minDir = Vector3Extensions.FromAngle(min);
					Vector3 maxDir = Vector3Extensions.FromAngle(max);

					Gizmos.color = itemColor.SetA(0.3f);
					Gizmos.DrawRay(mountPos, minDir * decalLength);
					Gizmos.DrawRay(mountPos, maxDir * decalLength);
					GizmosPlus.DrawArc(mountPos, decalLength, min, max, itemColor);
				}
				else // Arrow showing forward.
				{
					GizmosPlus.DrawArrow(mountPos, angleDir * decalLength, itemColor, decalWidth / 2f);
				}
			}
		}
	}
}
