/*
 * Debug component that reads two analog sticks straight from the Unity Input Manager and shows
 * them two ways. OnGUI prints each stick's raw X and Y as labels. OnDrawGizmos draws each stick as
 * a magenta line from its own root point inside a gray wire sphere of radius AxisRadius.
 */
using UnityEngine;

public class InputTest : MonoBehaviour
{
    public Vector3 Root0;
    public Vector3 Root1;
    public Vector3 AxisX;
    public Vector3 AxisY;
    public float AxisRadius;

    /// <summary>
    /// Index 0 reads axes Joy1Axis1 and Joy1Axis2, and any other index reads Joy1Axis4 and
    /// Joy1Axis5. GetAxisRaw returns unsmoothed values.
    /// </summary>
    public Vector2 GetStick(int idx)
    {
        if (idx == 0)
        {
            var x = Input.GetAxisRaw("Joy1Axis1");
            var y = Input.GetAxisRaw("Joy1Axis2");
            return new Vector2(x, y);
        }
        else
        {
            var x = Input.GetAxisRaw("Joy1Axis4");
            var y = Input.GetAxisRaw("Joy1Axis5");
            return new Vector2(x, y);
        }
    }

    void Start ()
    {
    }

    void Update ()
    {
    }

    void OnGUI()
    {
        var stick0 = GetStick(0);
        var stick1 = GetStick(1);
        GUILayout.Label(string.Format("[0] X {0}", stick0.x));
        GUILayout.Label(string.Format("[0] Y {0}", stick0.y));
        GUILayout.Label(string.Format("[1] X {0}", stick1.x));
        GUILayout.Label(string.Format("[1] Y {0}", stick1.y));
    }

    void OnDrawGizmos()
    {
        var stick0 = GetStick(0);
        var stick1 = GetStick(1);
        Gizmos.color = Color.magenta;
        // Maps the stick onto the plane spanned by AxisX and AxisY. Example: stick (1,0), AxisX
        // (1,0,0) and AxisRadius 2 give the end point Root0 + (2,0,0).
        Gizmos.DrawLine(Root0, Root0 + AxisX * stick0.x * AxisRadius + AxisY * stick0.y * AxisRadius);
        Gizmos.DrawLine(Root1, Root1 + AxisX * stick1.x * AxisRadius + AxisY * stick1.y * AxisRadius);
        Gizmos.color = Color.gray;
        Gizmos.DrawWireSphere(Root0, AxisRadius);
        Gizmos.DrawWireSphere(Root1, AxisRadius);
    }
}
