/*
 * Keeps a time-stamped set of projectiles and finds which one, if any, overlaps a circle at a
 * given moment. Bullets come from PrepareBullet's pool and are filled by Bullet.SetFrom. AddBullet
 * then registers each one in a list slot and in a spatial grid keyed on the midpoint of its path,
 * and FindCollision queries that grid. ForgetOld and KillBulletAtIdx return expired or killed
 * bullets to the pool, leaving null slots that later AddBullet calls reuse.
 */
using System;
using System.Collections.Generic;
using VeldeNia.Common;
using TypedDoc;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class BulletWorld : StatsTracker.IStatsTrackerSource
{
	/// <summary>
	/// The pool has no factory, so Get may return null; PrepareBullet handles that case.
	/// </summary>
	public ObjectPool<Bullet> pool = new ObjectPool<Bullet>(null, -1);

	/// <summary>
	/// Released bullets leave null slots instead of being removed, so the indices held in the grid
	/// stay valid.
	/// </summary>
	public List<Bullet> bullets = new List<Bullet>();
	/// <summary>
	/// Null slots in bullets waiting for reuse, handed out in the order they were freed.
	/// </summary>
	public Queue<int> emptyBulletIdxs = new Queue<int>();

	/// <summary>
	/// Running maxima over every bullet added; they only grow, even across Clear, and FindCollision
	/// widens its grid search by them.
	/// </summary>
	public float maxBulletFlyDistance;
	public float maxBulletRadius;

	/// <summary>
	/// Holds bullet indices, each in the cell of its path midpoint rather than its current
	/// position.
	/// </summary>
	public SpatialGridList<int> spatialGridBulletIdxs = new SpatialGridList<int>(UnitGridList.CELL_SIZE, UnitGridList.WORLD_RADIUS, Vector2.zero);

	/// <summary>
	/// Span of bullet start time between the sweeps that AddBullet triggers.
	/// </summary>
	public double maxBulletAge = 30.0;
	double lastForgotOldTime;

	List<int> queryResult = new List<int>();

	public int BulletCount
	{
		// Counts non-null slots, unlike bullets.Count, which includes empty ones.
		get; private set;
	}

	public BulletWorld()
	{
		StatsTracker.AddSource(this);
	}

	/// <summary>
	/// A pooled bullet keeps the field values of its last use, so the caller must overwrite
	/// everything AddBullet reads.
	/// </summary>
	public Bullet PrepareBullet()
	{
		var bullet = pool.Get();
		if (bullet == null) bullet = new Bullet();
		return bullet;
	}

	/// <summary>
	/// Marks only the first bullet with this id, found by a linear scan; it stays in the list and
	/// grid until a later ForgetOld, though FindCollision ignores it after t.
	/// </summary>
	public void KillBulletAtTime(BulletId id, double t)
	{
		for (int i = 0; i < bullets.Count; i++)
		{
			var it = bullets[i];
			if (it == null || it.id != id) continue;
			it._deathAtTime = t;
			break;
		}
	}

	/// <summary>
	/// The grid entry must go before the slot is nulled, because RemoveFromIndex reads
	/// bullets[bulletIdx] to find its cell; bullet should be that same object, since it is what
	/// returns to the pool.
	/// </summary>
	public void KillBulletAtIdx(Bullet bullet, int bulletIdx)
	{
		RemoveFromIndex(bulletIdx);
		bullets[bulletIdx] = null;
		emptyBulletIdxs.Enqueue(bulletIdx);
		BulletCount--;
		pool.Put(bullet);
	}

	/// <summary>
	/// The cell depends only on startPos and endPos, so adding and removing land in the same cell
	/// as long as those fields don't change while the bullet is indexed.
	/// </summary>
	Point CalcSpatialGridPoint(Bullet bullet)
	{
		return spatialGridBulletIdxs.GetCellPt((bullet.startPos + bullet.endPos) / 2);
	}

	void AddToIndex(int idx)
	{
		var bullet = bullets[idx];
		var pt = CalcSpatialGridPoint(bullet);
		spatialGridBulletIdxs.Add(idx, pt);
	}

	void RemoveFromIndex(int idx)
	{
		var bullet = bullets[idx];
		var pt = CalcSpatialGridPoint(bullet);
		spatialGridBulletIdxs.Remove(idx, pt);
	}

	public void AddBullet(Bullet b)
	{
		// Sweeps at most once per maxBulletAge of start time; with maxBulletAge 30 and the last
		// sweep at 100, the next sweep runs for a bullet starting after 130.
		if (lastForgotOldTime + maxBulletAge < b.startTime) ForgetOld(b.startTime);

		// The path's bounding box grown on all sides by radius, twice len and the offset length; a
		// path from (0,0) to (10,4) with radius 0.5 and zero len and offset gives origin
		// (-0.5,-0.5) and size (11,5).
		var aabbBorder = b.radius + b.len * 2 + b.offsetUnrotated.magnitude;
		var aabbWidth = Mathf.Abs(b.startPos.x - b.endPos.x);
		var aabbHeight = Mathf.Abs(b.startPos.y - b.endPos.y);
		var aabbOffsetX = Mathf.Min(b.startPos.x, b.endPos.x);
		var aabbOffsetY = Mathf.Min(b.startPos.y, b.endPos.y);

		var aabb = new Rect(new Vector2(aabbOffsetX - aabbBorder, aabbOffsetY - aabbBorder), new Vector2(aabbWidth + aabbBorder*2, aabbHeight + aabbBorder*2));
		b._aabb = aabb;
		// Death defaults to the natural end; KillBulletAtTime can set it earlier.
		b._deathAtTime = b.endTime;

		maxBulletRadius = Mathf.Max(maxBulletRadius, b.radius);
		// Width plus height of the box, 16 in the example above, bounds how far a bullet reaches
		// from its midpoint cell.
		maxBulletFlyDistance = Mathf.Max(maxBulletFlyDistance, aabb.size.x + aabb.size.y);
		// A freed slot is reused before the list grows; the index enters the grid only after the
		// slot holds the bullet.
		if (emptyBulletIdxs.Count > 0)
		{
			var idx = emptyBulletIdxs.Dequeue();
			bullets[idx] = b;
			BulletCount++;
			AddToIndex(idx);
		}
		else
		{
			bullets.Add(b);
			BulletCount++;
			AddToIndex(bullets.Count - 1);
		}
	}

	public void ForgetOld(double t)
	{
		// When there are no bullets, the sweep is skipped and lastForgotOldTime is left unchanged.
		if (BulletCount <= 0) return;

		using (AnomalyScript.Detector.Block("ForgetOld", 1))
		{
			lastForgotOldTime = t;
			for (int i = 0; i < bullets.Count; i++)
			{
				var bullet = bullets[i];
				// A bullet is released only when the earlier of its end and death times is before
				// t.
				if (bullet != null && bullet.EndOrDeathTime < t)
				{
					RemoveFromIndex(i);
					bullets[i] = null;
					emptyBulletIdxs.Enqueue(i);
					BulletCount--;
					pool.Put(bullet);
				}
			}
		}
	}

	public void Clear()
	{
		// Releases every bullet with a finite end or death time, then resets the sweep clock so
		// AddBullet's sweep timing starts again from zero.
		ForgetOld(double.MaxValue);
		lastForgotOldTime = 0;
	}

	public Bullet FindCollision(Vector2 pos, float radius, double t, out int bulletIdx)
	{
		using (AnomalyScript.Detector.Block("FindCollision", 1))
		{
			// Because the grid holds midpoints, the circle is widened by the largest radius and
			// fly distance, capped at 60; radius 0.5, max radius 0.2 and fly distance 10 give
			// 10.7.
			var searchRadius = Mathf.Min(radius + maxBulletRadius + maxBulletFlyDistance, 60f);
			queryResult.Clear();
			spatialGridBulletIdxs.QueryCircle(pos, searchRadius, ref queryResult);
			if (queryResult.Count > 0)
			{
				// A square around the query circle, checked against each bullet's precomputed box
				// as a cheap reject before the exact distance test.
				var aabb = new Rect(pos - Vector2.one * radius, radius * 2 * Vector2.one);
				foreach (var idx in queryResult)
				{
					var bullet = bullets[idx];
					if (bullet == null) continue;
					// Skips bullets that are not yet fired, or that have ended or been killed at
					// t.
					if (t < bullet.startTime || bullet.EndOrDeathTime < t)
						continue;

					if (!bullet._aabb.Overlaps(aabb))
						continue;

					var relT = bullet.RelTime(t);
					// Collision uses a straight-line position between start and end at the
					// relative time.
					var bulletPos = Vector2.Lerp(bullet.startPos, bullet.endPos, relT);
					var dist = (pos - bulletPos).sqrMagnitude;

					// Both sides are squared, so no square root is needed.
					var minDist = (radius + bullet.radius) * (radius + bullet.radius);
					if (dist < minDist)
					{
						// Returns the first hit in grid query order, which need not be the
						// nearest.
						bulletIdx = idx;
						return bullet;
					}
				}
			}
		}
		// On a miss the index is 0, which is also a valid slot, so callers must check the returned
		// bullet for null.
		bulletIdx = 0;
		return null;
	}

	public void OnDrawGizmos(double t)
	{
		if (bullets == null) return;
		for (var i = 0; i < bullets.Count; i++)
		{
			var bullet = bullets[i];
			if (bullet == null) continue;

			bullet.OnDrawGizmos(t);
		}
	}

	[Doc("# 'BulletWorld.pool' : Unused bullets in pool")]
	[Doc("# 'BulletWorld.bullets' : Count of all bullets, both living and dead.")]
	[Doc("# 'BulletWorld.emptyBulletIdxs' : Indices that are able to be reused")]
	[Doc("# 'BulletWorld.spatialGridBulletIdxs' : Count of all bullets in the grid, both living and dead.")]
	public void StatsTracker_FillData(string prefix, Action<string, string, int> incFun)
	{
		incFun(prefix, "BulletWorld.pool", pool.CountUnused);
		incFun(prefix, "BulletWorld.bullets", bullets.Count);
		incFun(prefix, "BulletWorld.emptyBulletIdxs", emptyBulletIdxs.Count);
		incFun(prefix, "BulletWorld.spatialGridBulletIdxs", spatialGridBulletIdxs.CalcCount());
	}

	/// <summary>
	/// One projectile's path and timing; the underscore fields are filled by BulletWorld.AddBullet
	/// and KillBulletAtTime.
	/// </summary>
	public class Bullet
	{
		public BulletId id;
		public Vector2 startPos;
		public Vector2 endPos;
		public double startTime;
		public double endTime;
		public float radius;
		public Vector2 offsetUnrotated;
		public float len;

		public Vector2 velocity;

		public Rect _aabb;
		public double _deathAtTime;

		public double EndOrDeathTime => System.Math.Min(_deathAtTime, endTime);

		/// <summary>
		/// Follows a quadratic Bezier from startPos to endPos whose control point lies 4 units from
		/// startPos along velocity; with zero velocity the control point is startPos.
		/// </summary>
		public Vector2 PosTime(double t)
		{
			var relT = RelTime(t);
			var to0 = 4.0f;
			var control = startPos + velocity.normalized * to0;
			var pos = Bezier.Quadratic(startPos, control, endPos, relT);
			return pos;
		}

		/// <summary>
		/// Maps t to 0..1 over the bullet's life, clamped; start 2, end 6 and t 3 give 0.25, and a
		/// zero or negative lifetime yields 0.
		/// </summary>
		public float RelTime(double t)
		{
			var lifetime = endTime - startTime;
			if (lifetime <= 0) return 0;

			return Mathf.Clamp01((float)((t - startTime) / lifetime));
		}

		public void SetFrom(BulletId _id, Vector2 _startPos, float _startTime, Vector2 _endPos, float _endTime, float _radius)
		{
			id = _id;
			startPos = _startPos;
			startTime = _startTime;
			endPos = _endPos;
			endTime = _endTime;
			radius = _radius;
		}

		/// <summary>
		/// The end point comes from up rotated by rotation degrees about Vector3.back, times speed
		/// and lifetime; velocity, len and offsetUnrotated are left untouched here.
		/// </summary>
		public void SetFrom(BulletParameters bulletParams)
		{
			id = bulletParams.id;
			startPos = bulletParams.startPosition;
			startTime = bulletParams.spawnTime;
			var dir = (Quaternion.AngleAxis(bulletParams.rotation, Vector3.back) * Vector3.up * bulletParams.speed).XY();
			endPos = startPos + dir * bulletParams.lifetime;
			endTime = startTime + bulletParams.lifetime;
			radius = bulletParams.gmi.bulletSize * 0.1f;
		}

		/// <summary>
		/// Draws the path, the curved current position and the collision box.
		/// </summary>
		public void OnDrawGizmos(double t)
		{
			var g = PosTime(t);
			Gizmos.color = Color.magenta.SetA(0.75f);
			Gizmos.DrawLine(startPos, endPos);
			Gizmos.color = Color.magenta.SetA(0.25f);
			Gizmos.DrawSphere(g, radius);
			Gizmos.DrawWireCube(_aabb.center.XYZ(), _aabb.size.XYZ());
		}
	}
}
