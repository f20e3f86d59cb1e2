// Stand-in for Rewired's saved-bindings store (Rewired.Data.UserDataStore): Save keeps each player's controller
// maps in PlayerPrefs; a player gets them back in place of the defaults when it is made.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Rewired.Data
{
    /// <summary>
    /// In Rewired, UserDataStore is an abstract MonoBehaviour and its PlayerPrefs subclass saves
    /// maps as XML. This class is concrete and writes its own pipe-separated lines: an M line per
    /// map, then an E line per element.
    /// </summary>
    public class UserDataStore
    {
        internal UserDataStore() { }

        static string Key(Player player) { return "Rewired.Player" + player.id + ".Maps"; }

        public void Save()
        {
            foreach (var player in ReInput.players.AllPlayers)
            {
                var sb = new StringBuilder();
                foreach (var m in player.m_Maps)
                {
                    sb.Append(Join("M", (int)m.controllerType, m.controllerId, m.categoryId, m.layoutId, m.enabled ? 1 : 0)).Append('\n');
                    foreach (var e in m.AllMaps)
                        sb.Append(Join("E", e.actionId, (int)e.axisContribution, (int)e.elementType, e.elementIdentifierId, (int)e.axisRange,
                            e.invert ? 1 : 0, (int)e.keyCode, (int)e.modifierKeyFlags)).Append('\n');
                }
                PlayerPrefs.SetString(Key(player), sb.ToString());
            }
            PlayerPrefs.Save();
        }

        /// <summary>Puts the player's saved maps in place of its defaults, when any were saved.</summary>
        internal void Load(Player player)
        {
            var saved = PlayerPrefs.GetString(Key(player), "");
            if (saved.Length == 0) return;
            var maps = new List<ControllerMap>();
            ControllerMap map = null;
            foreach (var line in saved.Split('\n').Where(l => l.Length > 0))
            {
                var f = line.Split('|');
                var n = f.Skip(1).Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (f[0] == "M") maps.Add(map = new ControllerMap((ControllerType)n[0], n[1], n[2], n[3]) { enabled = n[4] != 0 });
                else map.AddElement(new ActionElementMap(map, n[0], (Pole)n[1], (ControllerElementType)n[2], n[3], (AxisRange)n[4], n[5] != 0, (KeyCode)n[6], (ModifierKeyFlags)n[7]));
            }
            player.m_Maps.Clear();
            player.m_Maps.AddRange(maps);
        }

        static string Join(string tag, params int[] values)
        {
            return tag + "|" + string.Join("|", values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }
    }
}
