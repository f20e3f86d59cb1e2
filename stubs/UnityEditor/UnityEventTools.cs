// Stand-in for UnityEditor.Events.UnityEventTools: what the scene's inspector does when a control's event is
// given a listener, a method of an object of the scene (not Unity's code). The scene builder sets them.
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        /// <summary>The call's target (an Object of the scene) and method become a persistent listener.</summary>
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) { unityEvent.AddPersistentListener(call); }
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) { unityEvent.AddPersistentListener(call); }
    }
}
