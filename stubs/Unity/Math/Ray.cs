// Stand-in for UnityEngine.Ray and UnityEngine.Plane: ray casts against a plane (mouse aim).
namespace UnityEngine
{
    public struct Ray
    {
        internal Vector3 origin;
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 direction => _direction;

        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public struct Plane
    {
        private Vector3 _normal;
        private float _distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            _normal = inNormal.normalized;
            _distance = -Vector3.Dot(_normal, inPoint);
        }

        // Distance along the ray to the plane; false when parallel or the hit lies behind the origin.
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, _normal);
            float ndot = -Vector3.Dot(ray.origin, _normal) - _distance;
            if (Mathf.Approximately(vdot, 0f))
            {
                enter = 0f;
                return false;
            }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
