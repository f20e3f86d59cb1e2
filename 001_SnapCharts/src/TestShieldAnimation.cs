/*
 * Toggles a shield effect: each Space press runs a half-second coroutine that drives the
 * renderer's "_ShieldStrength" material float on or off, and isOn records which one ran last.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TestShieldAnimation : MonoBehaviour
{
    Renderer renderer;
    bool isOn;

    private void Awake()
    {
        renderer = GetComponent<Renderer>();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space))
        {
            if (isOn)
            {
                this.AnimateOff();
                this.isOn = false;
            }
            else
            {
                this.AnimateOn();
                this.isOn = true;
            }
        }
    }

    public void AnimateOn()
    {
        // Stopping running coroutines first keeps an interrupted animation from writing the
        // property alongside the new one.
        this.StopAllCoroutines();
        this.StartCoroutine(this.AnimateOnCoroutine());
    }

    public void AnimateOff()
    {
        this.StopAllCoroutines();
        this.StartCoroutine(this.AnimateOffCoroutine());
    }

    IEnumerator AnimateOnCoroutine()
    {
        float elapsed = 0f;
        float t = 0;
        while (t < 1)
        {
            elapsed += Time.deltaTime;
            // At 0.25 seconds t is 0.5, giving strength 5.5.
            t = elapsed / 0.5f;
            renderer.material.SetFloat("_ShieldStrength", Mathf.Lerp(10, 1, t));
            yield return null;
        }
        renderer.material.SetFloat("_ShieldStrength", 1f);
    }

    IEnumerator AnimateOffCoroutine()
    {
        float elapsed = 0f;
        float t = 0;
        while (t < 1)
        {
            elapsed += Time.deltaTime;
            t = elapsed / 0.5f;
            // Lerp clamps its factor to 0..1, so negative sine phases hold strength at 2 while the
            // growing t deepens the dips toward 0.
            renderer.material.SetFloat("_ShieldStrength", Mathf.Lerp(2f, 0f, Mathf.Sin(t * 50f) * t));
            yield return null;
        }
        // The last loop frame follows the sine rather than ending at 0, so 0 is set explicitly.
        renderer.material.SetFloat("_ShieldStrength", 0f);
    }
}
