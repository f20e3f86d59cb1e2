/*
 * Emits particles by hand from pooled emitter records rather than letting each particle system
 * emit on its own. Each source system gets one cloned global system with its emission off, and
 * Update moves that clone to an emitter's spot and calls Emit. Emitters come from the Get*
 * factories and run only after Add. Distance and time emitters stay until Remove, while initial
 * emitters are removed and pooled after their first visit. A per-frame emission cap and a rotating
 * start index spread the work over frames.
 */
using System;
using System.Collections.Generic;
using static AnomalyScript;
using UnityEngine;


public class ExplicitParticleManager : MonoBehaviour {
    /// <summary>
    /// Cap on emissions per frame, and also the number of records pre-allocated in Awake; the cap
    /// is checked only after an emitter has been handled, so even 0 lets one through.
    /// </summary>
    public int numEmittedPerFrame;
    static ExplicitParticleManager _instance;

    /// <summary>
    /// Maps each source system to its global clone; the clones are created once and never removed
    /// here.
    /// </summary>
    Dictionary<ParticleSystem, ParticleSystem> systems = new Dictionary<ParticleSystem, ParticleSystem>();
    List<ExplicitEmitter> pool = new List<ExplicitEmitter>();
    HashSet<ExplicitEmitter> emitters = new HashSet<ExplicitEmitter>();
    /// <summary>
    /// Initial emitters finished this frame; they are removed after the loop so the set is not
    /// changed while it is being enumerated.
    /// </summary>
    HashSet<ExplicitEmitter> toRemove = new HashSet<ExplicitEmitter>();
    /// <summary>
    /// A 90-degree turn about X, applied after the emitter rotation when useRotation is set.
    /// </summary>
    Quaternion Make2D = Quaternion.Euler(new Vector3(90f, 0, 0));

    public static ExplicitParticleManager Instance {
        get {
            return _instance;
        }
    }
    /// <summary>
    /// One-based position in the emitter set where the next Update starts processing; entries
    /// before it are passed over.
    /// </summary>
    int skip;

    /// <summary>
    /// Lazily clones the source at the origin, raises the clone's particle cap to 1000 and disables
    /// its emission so it emits only through Emit; later calls for the same source return the
    /// cached clone.
    /// </summary>
    ParticleSystem GetGlobalSystem(ParticleSystem system) {
        ParticleSystem global;
        if (!systems.TryGetValue(system, out global)) {
            GameObject obj = GameObject.Instantiate(system.gameObject, Vector3.zero, Quaternion.identity);
            global = obj.GetComponent<ParticleSystem>();
            var main = global.main;
            main.maxParticles = 1000;
            var emission = global.emission;
            emission.enabled = false;
            systems[system] = global;
        }
        return global;
    }

    /// <summary>
    /// Takes from the end of the list so nothing shifts, and allocates a new record when the pool
    /// is empty.
    /// </summary>
    ExplicitEmitter GetFromPool() {
        var len = pool.Count;
        if (len > 0) {
            var result = pool[len-1];
            pool.RemoveAt(len-1);
            return result;
        }
        return new ExplicitEmitter();
    }

    /// <summary>
    /// Drops the references so pooled records do not hold transforms or systems; the remaining
    /// fields are overwritten by the Get* factories.
    /// </summary>
    public void PutInPool(ExplicitEmitter e) {
        e.transform = null;
        e.system = null;
        e.globalSystem = null;
        pool.Add(e);
    }

    //Ex. tracer fx
    public ExplicitEmitter GetSystemTime(ParticleSystem system, Transform transform) {
        var result = GetFromPool();
        result.type = ExplicitEmissionType.Time;
        result.system = system;
        result.globalSystem = GetGlobalSystem(system);
        result.transform = transform;
        result.useRotation = false;
        result.scale = 0f;
        result.offsetRelativeToTransform = Vector3.zero;
        result.rotationRelativeToTransform = Quaternion.identity;
        result.lastEmitTime = 0;
        // Seconds between emissions: a rate of 10 per second gives 0.1. A zero rate gives
        // infinity, so the emitter never fires.
        result.emissionTimeDelta = 1f / system.emission.rateOverTime.constant;
        return result;
    }

    //Ex. actual weapon muzzle fire
    public ExplicitEmitter GetSystemDistance(ParticleSystem system, Transform transform) {
        var result = GetFromPool();
        result.type = ExplicitEmissionType.Distance;
        result.system = system;
        result.globalSystem = GetGlobalSystem(system);
        result.transform = transform;
        result.useRotation = false;
        result.scale = 0f;
        result.offsetRelativeToTransform = Vector3.zero;
        result.rotationRelativeToTransform = Quaternion.identity;
        result.lastEmitLocation = transform.position;
        var emissionDistance = system.emission.rateOverDistance.constant;
        // The rate is particles per unit distance, so 1/rate is the spacing and this is its
        // square: a rate of 2 gives a spacing of 0.5, stored as 0.25.
        result.emitDistanceSq = 1f / (emissionDistance * emissionDistance);
        return result;
    }

    //Ex. explosion
    public ExplicitEmitter GetSystemInitial(ParticleSystem system, Vector3 position, Quaternion rotation, int numParticles, float deadline = 0.1f) {
        var result = GetFromPool();
        result.type = ExplicitEmissionType.Initial;
        result.system = system;
        result.globalSystem = GetGlobalSystem(system);
        result.transform = null;
        result.useRotation = false;
        result.scale = 0f;
        result.offsetRelativeToTransform = Vector3.zero;
        result.rotationRelativeToTransform = Quaternion.identity;
        result.lastEmitLocation = position;
        result.initialParticles = numParticles;
        // The burst fires on the first Update before this time; after the deadline the emitter is
        // dropped without emitting.
        result.initialDeadline = Time.time + deadline;
        result.initialRotation = rotation;
        return result;
    }

    public ExplicitEmitter GetSystemInitial(ParticleSystem system, Transform transform, int numParticles, float deadline = 0.1f) {
        var result = GetFromPool();
        result.type = ExplicitEmissionType.Initial;
        result.system = system;
        result.globalSystem = GetGlobalSystem(system);
        result.transform = transform;
        result.useRotation = false;
        result.scale = 0f;
        result.offsetRelativeToTransform = Vector3.zero;
        result.rotationRelativeToTransform = Quaternion.identity;
        result.lastEmitLocation = transform.position;
        result.initialParticles = numParticles;
        result.initialDeadline = Time.time + deadline;
        result.initialRotation = transform.rotation;
        return result;
    }

    /// <summary>
    /// Resets the distance baseline to the current position, so only movement after Add is
    /// measured.
    /// </summary>
    public void Add(ExplicitEmitter emitter) {
        emitters.Add(emitter);
        if (emitter.type == ExplicitEmissionType.Distance) {
            emitter.lastEmitLocation = emitter.transform.position;
        }
    }

    public void Remove(ExplicitEmitter emitter) {
        emitters.Remove(emitter);
    }

    /// <summary>
    /// The last instance to wake becomes the static Instance, and the pool is pre-filled with
    /// numEmittedPerFrame records.
    /// </summary>
    void Awake() {
        _instance = this;
        for (int i = 0; i < numEmittedPerFrame; ++i) {
            pool.Add(new ExplicitEmitter());
        }
    }

    void Update() {
        // Forces emission off on every clone each frame before the manual emits.
        TurnOffEmission();

        int len = emitters.Count;
        if (len == 0) return;
        int accum = 0;
        var time = Time.time;

        using (Detector.Block("LoopEmitters")) {
            int i = 0;
            foreach (var emitter in emitters) {
                ++i;
                // Resumes after where the previous frame stopped: with skip 3, the first two
                // entries are passed over this frame.
                if (i < skip) continue;
                if (!emitter.enabled) continue;

                switch (emitter.type) {
                    case ExplicitEmissionType.Distance: {
                        var pos = emitter.position;
                        var lastPos = emitter.lastEmitLocation;
                        var diff = (pos - lastPos);
                        var distSq = diff.sqrMagnitude;

                        // Nothing is emitted until the emitter has moved more than one spacing
                        // since its last emission.
                        if (distSq <= emitter.emitDistanceSq) continue;

                        //This is kind of hacky. It would be better to be able to explicitly emit to world positions from within the particles, but
                        //we don't have a way of controlling emissions from outside particle logic.

                        //Sort of interpolate based on the number of missed intervals.
                        var dist = Vector3.Distance(lastPos, pos);
                        var emitDist = Mathf.Sqrt(emitter.emitDistanceSq);
                        // Count of evenly spaced particles to fill the gap, rounded and capped at
                        // 4: moving 2.6 units with a spacing of 0.5 gives 5.2, rounded to 5 and
                        // capped to 4.
                        var numEmits = Math.Min(4, Math.Max(0, Mathf.RoundToInt(dist / emitDist)));

                        // A step of one spacing pointing from the last position toward the
                        // current one.
                        var dir = (pos - lastPos) / dist * emitDist;
                        for (int j = 0; j < numEmits; ++j) {
                            // Particles go at the last emission point and at each following
                            // spacing toward the current position.
                            var emitPos = emitter.lastEmitLocation + dir * j;
                            emitter.globalSystem.transform.position = emitPos;
                            emitter.globalSystem.Emit(1);
                        }

                        accum += numEmits;

                        // The baseline jumps to the current position, so any remainder shorter
                        // than a spacing is dropped.
                        emitter.lastEmitLocation = pos;
                        break;
                    }

                    case ExplicitEmissionType.Time: {
                        // Fires at most once per frame, once strictly more than the interval has
                        // passed; lastEmitTime starts at 0, so the first visit fires as soon as
                        // Time.time exceeds the interval.
                        if (time - emitter.lastEmitTime <= emitter.emissionTimeDelta) continue;
                        emitter.lastEmitTime = time;

                        var t = emitter.globalSystem.transform;
                        t.position = emitter.position;
                        if (emitter.useRotation) {
                            t.rotation = emitter.rotation * Make2D;
                        }

                        // 0 means unset and 1 changes nothing, so only other values scale the
                        // shared clone's constant start size, which is restored right after the
                        // single emit.
                        if (emitter.scale != 0f && emitter.scale != 1f) {
                            var main = emitter.globalSystem.main;
                            var startSizeMinMaxCurve = main.startSize;
                            var startSizeRestore = startSizeMinMaxCurve.constant;
                            main.startSize = startSizeRestore * emitter.scale;
                            emitter.globalSystem.Emit(1);
                            main.startSize = startSizeRestore;

                        } else {
                            emitter.globalSystem.Emit(1);
                        }
                        ++accum;
                        break;
                    }

                    case ExplicitEmissionType.Initial: {
                        // Emits the whole burst if the deadline has not passed; either way the
                        // emitter is queued for removal, so it is visited only once.
                        if (emitter.initialDeadline > time) {
                            var t = emitter.globalSystem.transform;
                            t.position = emitter.lastEmitLocation;
                            // Combines the requested rotation with the source system's own
                            // rotation.
                            t.rotation = emitter.initialRotation * emitter.system.transform.rotation;
                            emitter.globalSystem.Emit(emitter.initialParticles);
                            ++accum;
                        }
                        toRemove.Add(emitter);
                        break;
                    }
                }

                // Stops the loop once the cap is reached; a single distance emitter can add up to
                // 4 to the count.
                if (accum >= numEmittedPerFrame) {
                    break;
                }
            }
            
            // The set shrinks by the removed entries, so the visit count drops by the same number:
            // 5 visited with 1 removed and 7 left gives a next start of 4 % 7 + 1 = 5.
            i -= toRemove.Count;

            foreach (var e in toRemove) {
                emitters.Remove(e);
                PutInPool(e);
            }

            toRemove.Clear();
            if (emitters.Count > 0) {
                // The next frame starts after the last entry visited; the modulo keeps it inside the
                // smaller set, starting over at the first after the last.
                skip = i % emitters.Count + 1;
            }
        }
    }

    /// <summary>
    /// Disables emission on each clone where it is enabled.
    /// </summary>
    void TurnOffEmission() {
        using (Detector.Block("TurnOffEmission")) {
            foreach (var kvp in systems) {
                var sys = kvp.Value;
                var emission = sys.emission;
                if (emission.enabled) {
                    emission.enabled = false;
                }
            }
        }
    }
}
