// Stand-in for Rewired's entry point (Rewired.ReInput): the players, the Input Manager's data (actions, their
// categories, map categories, layouts, default maps) and the controllers. The scene (the host or a test) gives
// that data through the Define* calls, as Rewired's Input Manager holds it from its editor. Player 0 ("Player0")
// exists from the start and gets the default maps, then its saved maps (UserDataStore) in their place.
using System.Collections.Generic;
using System.Linq;
using Rewired.Data;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        static readonly Dictionary<int, InputAction> s_Actions = new Dictionary<int, InputAction>();
        static readonly Dictionary<int, InputCategory> s_ActionCategories = new Dictionary<int, InputCategory>();
        static readonly Dictionary<int, InputCategory> s_MapCategories = new Dictionary<int, InputCategory>();
        static readonly Dictionary<ControllerType, List<InputLayout>> s_Layouts = new Dictionary<ControllerType, List<InputLayout>>();
        static readonly List<ControllerMap> s_DefaultMaps = new List<ControllerMap>();
        static List<Player> s_Players;

        public static PlayerHelper players { get; private set; }
        public static MappingHelper mapping { get; private set; }
        public static ControllerHelper controllers { get; private set; }
        public static UserDataStore userDataStore { get; private set; }

        static ReInput()
        {
            players = new PlayerHelper();
            mapping = new MappingHelper();
            controllers = new ControllerHelper();
            userDataStore = new UserDataStore();
        }

        // ---- The Input Manager's data, given by the scene ----

        public static void DefineActionCategory(int id, string name) { s_ActionCategories[id] = new InputCategory(id, name); }
        public static void DefineMapCategory(int id, string name) { s_MapCategories[id] = new InputCategory(id, name); }

        public static void DefineLayout(ControllerType controllerType, int id, string name)
        {
            List<InputLayout> list;
            if (!s_Layouts.TryGetValue(controllerType, out list)) s_Layouts[controllerType] = list = new List<InputLayout>();
            list.RemoveAll(l => l.id == id);
            list.Add(new InputLayout(id, name));
        }

        public static void DefineAction(int id, string name, InputActionType type, int categoryId, bool userAssignable = true,
            string positiveDescriptiveName = null, string negativeDescriptiveName = null)
        {
            s_Actions[id] = new InputAction(id, name, type, categoryId, userAssignable, positiveDescriptiveName, negativeDescriptiveName);
        }

        /// <summary>A default map (controller id 0) to fill with CreateElementMap; the players get a copy of it.</summary>
        public static ControllerMap DefineDefaultMap(ControllerType controllerType, int categoryId, int layoutId, bool enabled = true)
        {
            var map = new ControllerMap(controllerType, 0, categoryId, layoutId) { enabled = enabled };
            s_DefaultMaps.Add(map);
            if (s_Players != null)
                foreach (var p in s_Players) p.m_Maps.Add(map.Copy());
            return map;
        }

        /// <summary>For tests: forgets the data and the players (saved maps stay saved).</summary>
        public static void Reset()
        {
            s_Actions.Clear();
            s_ActionCategories.Clear();
            s_MapCategories.Clear();
            s_Layouts.Clear();
            s_DefaultMaps.Clear();
            s_Players = null;
        }

        internal static IEnumerable<ControllerMap> DefaultMaps(ControllerType controllerType)
        {
            return s_DefaultMaps.Where(m => m.controllerType == controllerType).Select(m => m.Copy()).ToList();
        }

        static List<Player> Players
        {
            get
            {
                if (s_Players == null)
                {
                    var player = new Player(0, "Player0");
                    player.m_Maps.AddRange(s_DefaultMaps.Select(m => m.Copy()));
                    s_Players = new List<Player> { player };
                    userDataStore.Load(player);
                }
                return s_Players;
            }
        }

        public class PlayerHelper
        {
            internal PlayerHelper() { }

            internal IList<Player> AllPlayers { get { return Players.AsReadOnly(); } }

            public Player GetPlayer(int playerId)
            {
                var p = Players.FirstOrDefault(x => x.id == playerId);
                if (p == null) Debug.LogError("Rewired: no player has the id " + playerId + ".");
                return p;
            }

            public Player GetPlayer(string name)
            {
                var p = Players.FirstOrDefault(x => x.name == name);
                if (p == null) Debug.LogError("Rewired: no player is named " + name + ".");
                return p;
            }
        }

        public class MappingHelper
        {
            internal MappingHelper() { }

            public InputAction GetAction(int actionId) { InputAction a; return s_Actions.TryGetValue(actionId, out a) ? a : null; }
            public InputAction GetAction(string actionName) { return s_Actions.Values.FirstOrDefault(a => a.name == actionName); }
            public int GetActionId(string actionName) { var a = GetAction(actionName); return a == null ? -1 : a.id; }
            public InputCategory GetActionCategory(int categoryId) { InputCategory c; return s_ActionCategories.TryGetValue(categoryId, out c) ? c : null; }

            public InputLayout GetLayout(ControllerType controllerType, int layoutId)
            {
                List<InputLayout> list;
                return s_Layouts.TryGetValue(controllerType, out list) ? list.FirstOrDefault(l => l.id == layoutId) : null;
            }

            public int GetLayoutId(ControllerType controllerType, string name)
            {
                List<InputLayout> list;
                var layout = s_Layouts.TryGetValue(controllerType, out list) ? list.FirstOrDefault(l => l.name == name) : null;
                return layout == null ? -1 : layout.id;
            }

            /// <summary>The user-assignable actions of the action category of that name, in id order.</summary>
            public IEnumerable<InputAction> UserAssignableActionsInCategory(string categoryName, bool sortByCategoryOrder)
            {
                var category = s_ActionCategories.Values.FirstOrDefault(c => c.name == categoryName);
                if (category == null) return new InputAction[0];
                return s_Actions.Values.Where(a => a.categoryId == category.id && a.userAssignable).OrderBy(a => a.id).ToList();
            }

            internal int MapCategoryId(string name)
            {
                var category = s_MapCategories.Values.FirstOrDefault(c => c.name == name);
                return category == null ? -1 : category.id;
            }
        }

        public class ControllerHelper
        {
            ControllerType m_LastActive = ControllerType.Keyboard;

            internal ControllerHelper()
            {
                Keyboard = new Keyboard();
                Mouse = new Mouse();
                conflictChecking = new ConflictCheckingHelper();
            }

            public Keyboard Keyboard { get; private set; }
            internal Mouse Mouse { get; private set; }
            public int joystickCount { get { return 0; } }
            public ConflictCheckingHelper conflictChecking { get; private set; }

            /// <summary>The controller that gave input last (the keyboard until any input comes).</summary>
            public ControllerType GetLastActiveControllerType()
            {
                if (Keyboard.PollForFirstElement().success) m_LastActive = ControllerType.Keyboard;
                else if (Mouse.PollForFirstElement().success || Enumerable.Range(0, Elements.MouseAxes).Any(i => Mouse.GetAxis(i) != 0f))
                    m_LastActive = ControllerType.Mouse;
                return m_LastActive;
            }

            /// <summary>Finds the element maps that an assignment would clash with: those on the same key or element,
            /// in the player's maps of that controller type (only the enabled maps when skipDisabledMaps).</summary>
            public class ConflictCheckingHelper
            {
                internal ConflictCheckingHelper() { }

                IEnumerable<ActionElementMap> Conflicting(ElementAssignmentConflictCheck check, bool skipDisabledMaps)
                {
                    var player = Players.FirstOrDefault(p => p.id == check.playerId);
                    if (player == null) return new ActionElementMap[0];
                    return player.m_Maps.Where(m => m.controllerType == check.controllerType && (m.enabled || !skipDisabledMaps))
                        .SelectMany(m => m.AllMaps).Where(e => e.SameElement(check)).ToList();
                }

                public bool DoesElementAssignmentConflict(ElementAssignmentConflictCheck conflictCheck, bool skipDisabledMaps)
                {
                    return Conflicting(conflictCheck, skipDisabledMaps).Any();
                }

                public IEnumerable<ElementAssignmentConflictInfo> ElementAssignmentConflicts(ElementAssignmentConflictCheck conflictCheck, bool skipDisabledMaps)
                {
                    return Conflicting(conflictCheck, skipDisabledMaps).Select(e => new ElementAssignmentConflictInfo(e)).ToList();
                }

                public bool RemoveElementAssignmentConflicts(ElementAssignmentConflictCheck conflictCheck, bool skipDisabledMaps)
                {
                    var conflicting = Conflicting(conflictCheck, skipDisabledMaps).ToList();
                    foreach (var e in conflicting) e.controllerMap.DeleteElementMap(e.id);
                    return conflicting.Count > 0;
                }
            }
        }
    }
}
