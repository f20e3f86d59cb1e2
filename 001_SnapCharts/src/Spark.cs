/*
 * Fades and shrinks a sprite every frame and destroys its object once alpha reaches zero;
 * setSizeAndTime must set the starting size first, since _size otherwise stays zero.
 */
using System;
using UnityEngine;

public class Spark : MonoBehaviour
{
	private float _size;

	private float _alpha;

	public float lifetime = 0.4f;

	public float shrink = 0.35f;

	private void Start()
	{
		_alpha = 1f;
	}

	private void Update()
	{
		updateAge(Time.deltaTime);
	}

	private void updateAge(float elapsed)
	{
		_alpha -= elapsed / lifetime;
		if (_alpha > 0f)
		{
			// Shrinking does not depend on frame rate: with shrink 0.35, the size falls to 35%
			// after one second.
			_size *= Mathf.Pow(shrink, elapsed);
			float num = _size;
			base.transform.localScale = new Vector3(num, num, num);
			SpriteRenderer component = GetComponent<SpriteRenderer>();
			Color color = component.color;
			color.a = _alpha;
			component.color = color;
		}
		else
		{
			UnityEngine.Object.Destroy(base.gameObject);
		}
	}

	public void setSizeAndTime(float size, float time)
	{
		_size = size;
		lifetime = time;
	}
}
