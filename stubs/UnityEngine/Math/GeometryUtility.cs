// Stand-in for UnityEngine.GeometryUtility.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        // Planes in the order left, right, bottom, top, near, far; normals point into the frustum.
        // Built from the camera's viewport corners at its near and far clip distances.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            Vector3 nbl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, near));
            Vector3 nbr = camera.ViewportToWorldPoint(new Vector3(1f, 0f, near));
            Vector3 ntl = camera.ViewportToWorldPoint(new Vector3(0f, 1f, near));
            Vector3 ntr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, near));
            Vector3 fbl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, far));
            Vector3 fbr = camera.ViewportToWorldPoint(new Vector3(1f, 0f, far));
            Vector3 ftl = camera.ViewportToWorldPoint(new Vector3(0f, 1f, far));
            Vector3 ftr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, far));
            Vector3 inside = (nbl + nbr + ntl + ntr + fbl + fbr + ftl + ftr) / 8f;
            return new Plane[]
            {
                Facing(new Plane(nbl, ntl, fbl), inside),
                Facing(new Plane(nbr, ntr, fbr), inside),
                Facing(new Plane(nbl, nbr, fbl), inside),
                Facing(new Plane(ntl, ntr, ftl), inside),
                Facing(new Plane(nbl, nbr, ntl), inside),
                Facing(new Plane(fbl, fbr, ftl), inside),
            };
        }

        static Plane Facing(Plane p, Vector3 inside)
        {
            return p.GetDistanceToPoint(inside) < 0f ? new Plane(-p.normal, -p.distance) : p;
        }

        // True when the box is inside or crosses every plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            for (int i = 0; i < planes.Length; i++)
            {
                Vector3 n = planes[i].normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (planes[i].GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }
}
