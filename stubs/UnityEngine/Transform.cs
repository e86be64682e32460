// Stand-in for the engine's Transform: a parent/child hierarchy with local values composed into world values.
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        readonly List<Transform> _children = new List<Transform>();
        Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;
        public int childCount => _children.Count;
        internal Transform root => _parent ? _parent.root : this;

        internal Scene _scene
        {
            get { return gameObject._scene; }
            set { gameObject._scene = value; }
        }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// Matches only a direct child whose name equals the argument exactly, and gives null
        /// otherwise; Unity's Transform.Find also accepts a path separated by '/' and walks down
        /// it, which this stub does not.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in _children)
                if (child.name == childName) return child;
            return null;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 parentScale = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }

        public Vector3 position
        {
            get { return _parent ? _parent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = _parent ? _parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return _parent ? _parent.rotation * localRotation : localRotation; }
            set { localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value; }
        }

        public Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        internal Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent ? _parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (_parent) point = _parent.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(localRotation) * (point - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }
    }
}
