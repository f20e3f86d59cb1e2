/*
 * Empty Unity component; its presence on a GameObject is all it contributes.
 */
using UnityEngine;

public class EnemyMirrorProxy : MonoBehaviour
{
}
