using System.Collections.Generic;
using Copper;
using UnityEngine;

namespace PVS
{
    /// <summary>
    /// What the potentially-visible-set needs to know of one entity: where it is and how far it
    /// can be seen, who may see it regardless of distance (distantViewers, or everyone with
    /// isVisibleAtAllDistances), or the one viewpoint it is shown to alone, and how often viewers
    /// need its updates.
    /// </summary>
    public class EntityDescriptor
    {
        public int shortId;
        public Vector3 position;
        public float visibleRadius;
        public bool isVisibleAtAllDistances;
        public PeerId isVisibleOnlyToViewpoint = PeerId.None;
        public HashSet<PeerId> distantViewers = new HashSet<PeerId>();
        public float minUpdateInterval;
        public Dictionary<PeerId, float> perPeerUpdateIntervals = new Dictionary<PeerId, float>();

        /// <summary>
        /// Nothing gives descriptors back, so each call makes a new one.
        /// </summary>
        public static EntityDescriptor Get()
        {
            return new EntityDescriptor();
        }

        public override string ToString()
        {
            return string.Format("EntityDescriptor({0} at {1} r {2}{3}{4})", shortId, position, visibleRadius,
                isVisibleAtAllDistances ? " all distances" : "",
                isVisibleOnlyToViewpoint.IsValid ? " only to " + isVisibleOnlyToViewpoint : "");
        }
    }
}
