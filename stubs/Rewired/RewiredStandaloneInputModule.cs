// Stand-in for the project's modified copy of Rewired's UI input module (Rewired.Integration.UnityUI): on the
// current EventSystem's object, each frame it hands player 0's UI actions to the selected object as uGUI does: a move
// selects the Selectable that its navigation finds (repeated while held), submit and cancel go to the
// selected object's handlers. IgnoreAllEvents stops it. No pointer: the mouse's buttons reach the UI only
// through actions.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Rewired.Integration.UnityUI
{
    public class RewiredStandaloneInputModule : MonoBehaviour
    {
        public static bool IgnoreAllEvents;

        /// <summary>The names of the actions it reads.</summary>
        public string horizontalAxis = "UIHorizontal";
        public string verticalAxis = "UIVertical";
        public string submitButton = "UISubmit";
        public string cancelButton = "UICancel";
        public float repeatDelay = 0.5f;
        public float inputActionsPerSecond = 10f;

        Vector2 m_LastMove;
        float m_NextMove;

        void Update()
        {
            var events = EventSystem.current;
            var player = ReInput.players.GetPlayer(0);
            // only the current event system's module works, as in Unity
            if (IgnoreAllEvents || events == null || events.gameObject != gameObject || events.currentSelectedGameObject == null || player == null) return;
            var selected = events.currentSelectedGameObject;
            if (Move(player, selected.GetComponent<Selectable>())) return;
            if (player.GetButtonDown(ReInput.mapping.GetActionId(submitButton)))
                ExecuteEvents.Execute(selected, new BaseEventData(events), ExecuteEvents.submitHandler);
            else if (player.GetButtonDown(ReInput.mapping.GetActionId(cancelButton)))
                ExecuteEvents.Execute(selected, new BaseEventData(events), ExecuteEvents.cancelHandler);
        }

        /// <summary>Moves the selection along the stronger axis, at once and then every repeat while held.</summary>
        bool Move(Player player, Selectable from)
        {
            var move = new Vector2(player.GetAxisRaw(ReInput.mapping.GetActionId(horizontalAxis)), player.GetAxisRaw(ReInput.mapping.GetActionId(verticalAxis)));
            bool first = move != m_LastMove;
            m_LastMove = move;
            if (move == Vector2.zero || from == null || !first && Time.unscaledTime < m_NextMove) return false;
            m_NextMove = Time.unscaledTime + (first ? repeatDelay : 1f / inputActionsPerSecond);
            var to = Mathf.Abs(move.x) > Mathf.Abs(move.y) ? (move.x > 0 ? from.FindSelectableOnRight() : from.FindSelectableOnLeft())
                : (move.y > 0 ? from.FindSelectableOnUp() : from.FindSelectableOnDown());
            if (to != null) to.Select();
            return true;
        }
    }
}
