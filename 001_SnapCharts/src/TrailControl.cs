/*
 * Scales a trail's lifetime by the inherited Amount: Awake keeps the renderer's configured time as
 * the maximum, each Update sets the time to Amount times that maximum, and spawning and despawning
 * reset it to zero.
 */
using UnityEngine;



public class TrailControl : EffectControl {
    public TrailRenderer Trail;

    float m_maxTime;


    private void Awake(){
        if (Trail == null){
            Trail = GetComponent<TrailRenderer>();
        }
        if (Trail == null){
            return;
        }


        m_maxTime = Trail.time;
    }


    protected override void Update(){
        base.Update();
        // The trail is switched on here but switched off only on despawn.
        if (Amount > 0){
            Trail.enabled = true;
        }
        Trail.time = Amount * m_maxTime;
    }


    void OnDespawned(){
        Trail.time = 0;
        Trail.enabled = false;
    }

    void OnSpawned(){
        Trail.time = 0;
    }
}
