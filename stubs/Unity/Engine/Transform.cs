// Stand-in for UnityEngine.Transform: parent/child hierarchy and local/world TRS math.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        Vector3 _localPosition = Vector3.zero;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (_parent == null) Engine.RemoveRoot(gameObject);
            else _parent._children.Remove(this);
            if (p == null) gameObject._scene = _parent?.gameObject.Root._scene ?? gameObject._scene;
            _parent = p;
            if (p != null) p._children.Add(this);
            else Engine.AddRoot(gameObject);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.RefreshActive(gameObject);
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = _localScale;
                return _parent == null ? s : Vector3.Scale(_parent.lossyScale, s);
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// The matrix is built from world position, rotation and lossyScale, so under a rotated,
        /// non-uniformly scaled parent it has no shear, whereas Unity multiplies the parents'
        /// matrices.
        /// </summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) _localRotation = _localRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) _localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        internal void CopyLocal(Transform from)
        {
            _localPosition = from._localPosition;
            _localRotation = from._localRotation;
            _localScale = from._localScale;
        }
    }

    public enum Space { World = 0, Self = 1 }
}
