/* Stand-in for Unity's Transform: local position, rotation and scale under an optional parent, with
 * world values composed through the parent chain (translate, rotate, scale at each level). */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        // Only a GameObject makes its Transform.
        internal Transform() { }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        // A copy, so a caller can reparent or destroy children while going through them.
        internal Transform[] Children() => _children.ToArray();

        // With worldPositionStays the world position, rotation and (lossy) scale are kept and the
        // local values recomputed under the new parent; otherwise the local values are kept.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                _localScale = parent is null ? scale : Divide(scale, parent.lossyScale);
            }
        }

        public Vector3 localPosition { get => _localPosition; set { ThrowIfDestroyed(); _localPosition = value; } }
        public Quaternion localRotation { get => _localRotation; set { ThrowIfDestroyed(); _localRotation = value; } }
        public Vector3 localScale { get => _localScale; set { ThrowIfDestroyed(); _localScale = value; } }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        // Lossy as in Unity: per-axis products that ignore skew from rotated, unevenly scaled parents.
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent is null ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = _parent is null ? position : _parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(_localRotation) * (inParent - _localPosition), _localScale);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }
}
