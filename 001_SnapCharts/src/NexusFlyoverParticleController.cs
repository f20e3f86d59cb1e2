/*
 * Emits particle bursts at random intervals between the two second bounds, each at a random angle.
 * The pivot is turned about Z, and the particles' start rotation is set to the same angle in
 * radians, so the pivot and the particles share that angle.
 */
using System;
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;


public class NexusFlyoverParticleController : MonoBehaviour
{
    public float minSecondsBetweenEmit, maxSecondsBetweenEmit;
    public int minCount, maxCount;
    private float nextEmitTime;
    public Transform pivot;
    public ParticleSystem system;
    
	void Awake ()
    {
        nextEmitTime = Time.time + UnityEngine.Random.Range(minSecondsBetweenEmit, maxSecondsBetweenEmit);
    }
	
	void Update ()
    {
        if (Time.time >= nextEmitTime)
        {
            var angle = UnityEngine.Random.Range(0, 360f);
            pivot.localRotation = Quaternion.Euler(0, 0, angle);
            var main = system.main;
            main.startRotationZ = angle * Mathf.Deg2Rad;
            // The integer Range excludes its maximum, so minCount 3 and maxCount 6 emit 3 to 5
            // particles.
            system.Emit(UnityEngine.Random.Range(minCount,maxCount));
            nextEmitTime = Time.time + UnityEngine.Random.Range(minSecondsBetweenEmit, maxSecondsBetweenEmit);
        }
    }
}
