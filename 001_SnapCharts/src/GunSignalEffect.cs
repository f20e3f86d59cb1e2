/*
 * Animates a sprite that starts at half opacity and jitters in scale while shown, with go and stop
 * switching its renderer on and off.
 */
using System;
using UnityEngine;

public class GunSignalEffect : MonoBehaviour
{
	private float growTime = .5f;
	private float age;
	
	private float _size;
	private float _alpha;
	
	public SpriteRenderer spriteRenderer;
	
	private void Start()
	{	
		_alpha = 1;
		age = 0;
	}
	
	private void Update()
	{
		updateAge(Time.deltaTime);
	}
	
	private void updateAge(float elapsed)
	{
		this.age += elapsed;
		// Both ramps finish at age 0.25 s: size reaches its 0.5 cap and alpha rises from 0.5 to 1.
		this._size = Mathf.Clamp(age/growTime, 0.0f, 0.5f);
		this._alpha = Mathf.Clamp(0.5f + age/growTime, 0.0f, 1.0f);

		// Scale jitters each frame between 1 and 1 + size × 0.5, so it never exceeds 1.25.
		float scaleSize = _size*(UnityEngine.Random.value*.5f)+1;
		transform.localScale = new Vector3(scaleSize, scaleSize, scaleSize);
		
		Color color = this.spriteRenderer.color;
		color.a = this._alpha;
		spriteRenderer.color = color;
	}
	
	public void go()
	{
		// Restarts the ramp only when the sprite was hidden, so calling go every frame keeps the
		// current animation running.
		if (!spriteRenderer.enabled)
		{
			reset();
		}
		
		spriteRenderer.enabled = true;	
	}
	
	public void stop()
	{
		spriteRenderer.enabled = false;
	}
	
	public void reset()
	{
		this.age = 0f;
	}
}
