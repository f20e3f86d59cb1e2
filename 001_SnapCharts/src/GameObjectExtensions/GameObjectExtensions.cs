/*
 * Adds naming and lookup helpers. Id returns the UnitController name when one sits on the same
 * object, and falls back to Unity's ToString otherwise. The parent search walks the transform
 * chain up to the root and returns the first match, or null.
 */
using System.Threading.Tasks;
using UnityEngine;


namespace GameObjectExtensions {
    public static class GameObjectExtensions {
        public static string Id(this Component comp) {
            var uc = comp.GetComponent<UnitController>();
            return uc != null ? uc.getName() : comp.ToString();
        }

        public static string Id(this GameObject obj) {
            var uc = obj.GetComponent<UnitController>();
            return (uc != null) ? uc.getName() : obj.ToString();
        }

        public static T GetComponentInParentWithInactives<T>(this GameObject obj) where T : Component {
            // Starts at the object itself and checks each transform with GetComponent, so
            // components on inactive objects are found too.
            for (Transform current = obj.transform; current != null; current = current.parent) {
                T component = current.GetComponent<T>();
                if (component != null) {
                    return component;
                }
            }

            return null;
        }
    }
}
