using System;
using System.Collections;
using UnityEngine;

namespace VeldeNia.Common
{
    public static class MonoBehaviourExtensions
    {
        /// <summary>
        /// Runs action after seconds of game time, as a coroutine of behaviour: it stops with the
        /// behaviour's other coroutines, for instance when its object is destroyed.
        /// </summary>
        public static Coroutine Delay(this MonoBehaviour behaviour, float seconds, Action action)
        {
            return behaviour.StartCoroutine(DelayRoutine(seconds, action));
        }

        static IEnumerator DelayRoutine(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }
    }
}
