/*
 * At start, places one fresh instance of testEffect inside each container, zeroing its local
 * position and rotation so it follows that container.
 */
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;


public class MovingEffectTester : MonoBehaviour {
    public GameObject testEffect;
    public Transform[] containers;

    // Use this for initialization
    void Start()
    {
        foreach (var container in containers)
        {
            var instance = GameObject.Instantiate(testEffect);
            instance.transform.SetParent(container);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
        }
    }
}
