/*
 * Floating text label that follows an entity at an offset, eases its alpha and offset frame by
 * frame, then despawns itself to the UI pool. SetTarget records the entity and resets both
 * animations from the current alpha and offset.
 */
using UnityEngine;
using VeldeNia.Common;

public class ObjectLabel : MonoBehaviour
{
	// state
	public Entity target;
	public int targetId;
	
	// position and offset
	public Vector3 offset;
	
	// visuals
	public TextMesh textObj;
	
	// goals
	public Vector3 offsetChangeGoal;
	public Vector3 startOffset;
	public int travelFrames;
	public int curTravelFrame;
	
	public float alphaChangeGoal;
	public float startAlpha;
	public int alphaFrames;
	public int curAlphaFrame;

	private bool running;

	void OnSpawned()
	{
		running = true;
	}

	public void SetTarget( Entity ent )
	{
		this.target = ent;
		this.targetId = ent.shortId;

		this.startAlpha = textObj.color.a;
		this.startOffset = this.offset;
		this.curAlphaFrame = 0;
		this.curTravelFrame = 0;
	}
	
	void LateUpdate()
	{
		if(running == false) {
			PathologicalGames.PoolManager.Pools["UI"].Despawn(this.transform);
			return;
		}
		// Checking shortId catches a pooled entity that was reused for another object and so still
		// passes the null check.
		if(target == null || target.shortId != targetId || !target.gameObject.activeSelf ) {
			PathologicalGames.PoolManager.Pools["UI"].Despawn(this.transform);
			return;
		}
		
		this.transform.position = offset + target.transform.position;
		updateAlpha();
		updateOffset();
	}
	
	void updateAlpha()
	{
		// For example, with alphaFrames 30, frames 1 to 30 fade, frame 31 stops, and frame 32
		// despawns. With 0 it stops on the first frame, before any division.
		if(curAlphaFrame >= alphaFrames) {
			running = false;
			return;
		}

		curAlphaFrame++;
		
		float newAlpha = startAlpha + Utils.quadraticEaseIn(alphaChangeGoal, curAlphaFrame / (float)alphaFrames);
		textObj.color = new Color(textObj.color.r, textObj.color.g, textObj.color.b, newAlpha);
	}
	
	void updateOffset()
	{
		if(curTravelFrame >= travelFrames) {
			return;
		}

		curTravelFrame++;
	
		offset = startOffset + Utils.quadraticVectorEaseOut(offsetChangeGoal, curTravelFrame / (float)travelFrames);
	}

	public bool IsActive() {
		return running;
	}
}
