/*
 * Draws a halo whose scale and alpha pulse on a sine wave. It has no Update of its own, so its
 * owner must call updateAge every frame, and refresh shows the halo again for lifetime seconds.
 */
using UnityEngine;

public class HaloEffect : MonoBehaviour
{
	public float lifetime = 2.5f;
	private float age;
	private const float PULSE_SCALE = .15f;
	private float pulseTime;
	private float pulseScale;
	private float pulseState;
	
	private float pulseRate = 8f;
	
	private bool show;
	
	private SpriteRenderer spriteRenderer;
	
	private void Awake()
	{
		this.spriteRenderer = GetComponent<SpriteRenderer>();
		this.Check();
	}
	
	private void OnSpawned()
	{
		// Clears all pulse state and hides the halo, so a reused instance starts out invisible.
		this.age = 0;
		this.pulseTime = 0f;
		this.pulseScale = 0f;
		this.pulseState = 0f;
		this.pulseRate = 8f;
		
		this.pulseRate = 0;
		this.show = false;
		
		this.Check();
	}
	
	private void Check()
	{
		// Keeps the renderer's visibility in step with show; because Awake calls this, the halo
		// starts hidden until refresh is called.
		this.spriteRenderer.enabled = this.show;
	}
	
	public void updateAge(float elapsed)
	{	
		Check();
		if (!this.show)
		{
			return;
		}
		
		this.age += elapsed;
		this.pulseTime += elapsed;

		Color color = this.spriteRenderer.color;
		color.a = GetAlpha();
		this.spriteRenderer.color = color;

		// pulseState runs from 0 to 1, so scale spans 0.92 to 1.07 and alpha spans 0.1 to 0.6. The
		// alpha set above uses the state from the previous call.
		this.pulseState = Mathf.Sin(this.pulseTime*this.pulseRate)*.5f + .5f;
		this.pulseScale = this.pulseState*PULSE_SCALE + 0.92f;
		this.transform.localScale = new Vector3(this.pulseScale, this.pulseScale, this.pulseScale);
		
		if (this.age > this.lifetime)
		{
			this.show = false;
		}
	}

	private float GetAlpha()
	{
		float alpha = this.pulseState *.5f + .1f;
		
		return alpha;
	}
	
	
	
	public void setColor(Color c)
	{
		// The new colour takes the current pulse alpha in place of its own.
		c.a = GetAlpha();
		this.spriteRenderer.color = c;
	}
	
	
	public void setRate(float rate)
	{
		this.pulseRate = rate;
	}
	
	public void refresh()
	{
		age = 0;	
		show = true;
		Check();
	}
	
}
