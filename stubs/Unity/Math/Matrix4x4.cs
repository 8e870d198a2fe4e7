// Stand-in for UnityEngine.Matrix4x4: affine transform matrices (TRS, point transform).

namespace UnityEngine
{
    public struct Matrix4x4
    {
        // Rows 0..2 of the matrix; the last row is (0, 0, 0, 1) for every matrix built here.
        private float _m00, _m01, _m02, _m03;
        private float _m10, _m11, _m12, _m13;
        private float _m20, _m21, _m22, _m23;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 c0 = q * new Vector3(s.x, 0f, 0f);
            Vector3 c1 = q * new Vector3(0f, s.y, 0f);
            Vector3 c2 = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                _m00 = c0.x, _m01 = c1.x, _m02 = c2.x, _m03 = pos.x,
                _m10 = c0.y, _m11 = c1.y, _m12 = c2.y, _m13 = pos.y,
                _m20 = c0.z, _m21 = c1.z, _m22 = c2.z, _m23 = pos.z,
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            _m00 * p.x + _m01 * p.y + _m02 * p.z + _m03,
            _m10 * p.x + _m11 * p.y + _m12 * p.z + _m13,
            _m20 * p.x + _m21 * p.y + _m22 * p.z + _m23);
    }
}
