// Stand-in for Kino's motion blur image effect (Kino.Motion): nothing draws.
using UnityEngine;

namespace Kino
{
    public class Motion : MonoBehaviour
    {
    }
}
