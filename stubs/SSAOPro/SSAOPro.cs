// Stand-in for SSAO Pro, a screen-space ambient occlusion image effect (global namespace): nothing draws.
using UnityEngine;

public class SSAOPro : MonoBehaviour
{
}
