// Stand-in for UnityEngine.EventSystems.UIBehaviour, the base of the uGUI components: its messages are
// virtual so that the controls and their subclasses can extend them (not Unity's code).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() { return isActiveAndEnabled; }
    }
}
