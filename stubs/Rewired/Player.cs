// Stand-in for Rewired's Player (Rewired.Player): the player's controller maps and its actions, read from the
// UnityEngine.Input stand-in through the enabled maps.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public class Player
    {
        internal readonly List<ControllerMap> m_Maps = new List<ControllerMap>();

        internal Player(int id, string name)
        {
            this.id = id;
            this.name = name;
            controllers = new ControllerHelper(this);
        }

        public int id { get; private set; }
        public string name { get; private set; }
        public ControllerHelper controllers { get; private set; }

        IEnumerable<ActionElementMap> Bound(int actionId) { return EnabledElements().Where(e => e.actionId == actionId); }
        IEnumerable<ActionElementMap> EnabledElements() { return m_Maps.Where(m => m.enabled).SelectMany(m => m.AllMaps); }

        public bool GetButton(int actionId) { return Bound(actionId).Any(e => e.Value() != 0f); }

        /// <summary>Down on the frame an element of the action went down while none of its others was held.</summary>
        public bool GetButtonDown(int actionId) { return WentDown(Bound(actionId).ToList()); }

        /// <summary>Up on the frame an element of the action went up and none of its others is held.</summary>
        public bool GetButtonUp(int actionId)
        {
            var bound = Bound(actionId).ToList();
            return bound.Any(e => e.Key != KeyCode.None && Input.GetKeyUp(e.Key)) && !bound.Any(e => e.Value() != 0f);
        }

        public bool GetAnyButton() { return EnabledElements().Any(e => e.Key != KeyCode.None && e.Value() != 0f); }
        public bool GetAnyButtonDown() { return EnabledElements().GroupBy(e => e.actionId).Any(g => WentDown(g.ToList())); }

        /// <summary>
        /// Any held axis element makes this false, and GetButtonUp reacts only to key releases,
        /// while in Rewired an axis bound to the action also raises button down and up events.
        /// </summary>
        static bool WentDown(List<ActionElementMap> bound)
        {
            bool down = false;
            foreach (var e in bound)
            {
                if (e.Value() == 0f) continue;
                if (e.Key == KeyCode.None || !Input.GetKeyDown(e.Key)) return false;
                down = true;
            }
            return down;
        }

        public float GetAxis(int actionId) { return Mathf.Clamp(Bound(actionId).Sum(e => e.Value()), -1f, 1f); }
        /// <summary>
        /// Returns the same clamped sum as GetAxis. In Rewired, GetAxis goes through the Input
        /// Behavior's sensitivity and smoothing, which GetAxisRaw skips, so the two can differ
        /// there.
        /// </summary>
        public float GetAxisRaw(int actionId) { return GetAxis(actionId); }

        /// <summary>The controllers whose elements drive the action now.</summary>
        public IList<InputActionSourceData> GetCurrentInputSources(int actionId)
        {
            return Bound(actionId).Where(e => e.Value() != 0f).Select(e => e.controllerMap.controllerType).Distinct()
                .Select(t => new InputActionSourceData(t)).ToList();
        }

        public class ControllerHelper
        {
            internal ControllerHelper(Player player)
            {
                maps = new MapHelper(player);
                polling = new PollingHelper(this);
            }

            public MapHelper maps { get; private set; }
            public PollingHelper polling { get; private set; }

            /// <summary>The keyboard and the mouse belong to every player; there are no joysticks.</summary>
            public Controller GetController(ControllerType controllerType, int controllerId)
            {
                if (controllerId != 0) return null;
                if (controllerType == ControllerType.Keyboard) return ReInput.controllers.Keyboard;
                if (controllerType == ControllerType.Mouse) return ReInput.controllers.Mouse;
                return null;
            }

            public class MapHelper
            {
                readonly Player m_Player;
                internal MapHelper(Player player) { m_Player = player; }

                IEnumerable<ActionElementMap> Elements(ControllerType? type, int actionId, bool skipDisabledMaps, ControllerElementType elementType)
                {
                    return m_Player.m_Maps.Where(m => (type == null || m.controllerType == type) && (m.enabled || !skipDisabledMaps))
                        .SelectMany(m => m.AllMaps).Where(e => e.actionId == actionId && e.elementType == elementType);
                }

                public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
                {
                    return m_Player.m_Maps.FirstOrDefault(m => m.controllerType == controllerType && m.controllerId == controllerId && m.categoryId == categoryId && m.layoutId == layoutId);
                }

                public IEnumerable<ControllerMap> GetAllMaps() { return m_Player.m_Maps.ToList(); }
                public IEnumerable<ControllerMap> GetAllMaps(ControllerType controllerType) { return m_Player.m_Maps.Where(m => m.controllerType == controllerType).ToList(); }
                public IEnumerable<ControllerMap> GetAllMapsInCategory(int categoryId, ControllerType controllerType)
                {
                    return m_Player.m_Maps.Where(m => m.controllerType == controllerType && m.categoryId == categoryId).ToList();
                }

                public ActionElementMap GetFirstButtonMapWithAction(int actionId, bool skipDisabledMaps)
                {
                    return Elements(null, actionId, skipDisabledMaps, ControllerElementType.Button).FirstOrDefault();
                }

                public IEnumerable<ActionElementMap> ButtonMapsWithAction(int actionId, bool skipDisabledMaps)
                {
                    return Elements(null, actionId, skipDisabledMaps, ControllerElementType.Button).ToList();
                }

                public IEnumerable<ActionElementMap> ButtonMapsWithAction(ControllerType controllerType, int actionId, bool skipDisabledMaps)
                {
                    return Elements(controllerType, actionId, skipDisabledMaps, ControllerElementType.Button).ToList();
                }

                public IEnumerable<ActionElementMap> AxisMapsWithAction(ControllerType controllerType, int actionId, bool skipDisabledMaps)
                {
                    return Elements(controllerType, actionId, skipDisabledMaps, ControllerElementType.Axis).ToList();
                }

                /// <summary>Puts back the Input Manager's default maps for that controller type, dropping the player's changes.</summary>
                public void LoadDefaultMaps(ControllerType controllerType)
                {
                    m_Player.m_Maps.RemoveAll(m => m.controllerType == controllerType);
                    m_Player.m_Maps.AddRange(ReInput.DefaultMaps(controllerType));
                }

                /// <summary>Turns on or off every map of the map category, of any controller.</summary>
                public void SetMapsEnabled(bool state, string categoryName)
                {
                    int category = ReInput.mapping.MapCategoryId(categoryName);
                    foreach (var m in m_Player.m_Maps)
                        if (m.categoryId == category) m.enabled = state;
                }

                /// <summary>Turns on or off every map of the map category in the layout of that name (for each controller type).</summary>
                public void SetMapsEnabled(bool state, string categoryName, string layoutName)
                {
                    int category = ReInput.mapping.MapCategoryId(categoryName);
                    foreach (var m in m_Player.m_Maps)
                        if (m.categoryId == category && m.layoutId == ReInput.mapping.GetLayoutId(m.controllerType, layoutName)) m.enabled = state;
                }
            }

            public class PollingHelper
            {
                readonly ControllerHelper m_Controllers;
                internal PollingHelper(ControllerHelper controllers) { m_Controllers = controllers; }

                /// <summary>The first element held down now on a controller of that type; success is false when there is none.</summary>
                public ControllerPollingInfo PollAllControllersOfTypeForFirstElement(ControllerType controllerType)
                {
                    var controller = m_Controllers.GetController(controllerType, 0);
                    return controller == null ? default(ControllerPollingInfo) : controller.PollForFirstElement();
                }
            }
        }
    }
}
