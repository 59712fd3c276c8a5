// Stand-in for the Unity engine: Transform, the hierarchy (parent, ordered children, roots) and the
// local pose (position, rotation, scale) from which the world pose and the matrices are composed.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public partial class Transform : IEnumerable
    {
        /// <summary>
        /// One list holds the roots of every scene, so a root's sibling index counts all roots,
        /// unlike Unity, where it is the root's order within its own scene.
        /// </summary>
        internal static readonly List<Transform> roots = new List<Transform>();
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parentRef;
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;

        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        public Vector3 position
        {
            get { return parentRef == null ? localPositionValue : parentRef.TransformPoint(localPositionValue); }
            set { localPositionValue = parentRef == null ? value : parentRef.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentRef == null ? localRotationValue : parentRef.rotation * localRotationValue; }
            set { localRotationValue = parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 lossyScale => parentRef == null ? localScaleValue : Vector3.Scale(parentRef.lossyScale, localScaleValue);

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent
        {
            get { return parentRef; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform current = this;
                while (current.parentRef != null) current = current.parentRef;
                return current;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) { return children[index]; }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.Find(child => child.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; current != null; current = current.parentRef)
            {
                if (current == parent) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentRef) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Can't set the parent of '" + name + "' to itself or to one of its children.");
                return;
            }
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            bool wasActive = owner.activeInHierarchy;
            int sceneHandle = root.owner.sceneHandle;
            Detach();
            parentRef = parent;
            if (parent != null) parent.children.Add(this);
            else
            {
                roots.Add(this);
                owner.sceneHandle = sceneHandle;
            }
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
            if (wasActive != owner.activeInHierarchy) PropagateActivation(!wasActive);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }

        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(direction, worldUp);
        }

        public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }

        public void Rotate(float xAngle, float yAngle, float zAngle) { Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self); }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self) localRotation = localRotationValue * turn;
            else rotation = turn * rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 local = localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, position);
            return parentRef == null ? local : parentRef.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 local = parentRef == null ? position : parentRef.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRotationValue) * (local - localPositionValue), localScaleValue);
        }

        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 local = localRotationValue * Vector3.Scale(localScaleValue, vector);
            return parentRef == null ? local : parentRef.TransformVector(local);
        }

        private Vector3 InverseVector(Vector3 vector)
        {
            Vector3 local = parentRef == null ? vector : parentRef.InverseVector(vector);
            return Divide(Quaternion.Inverse(localRotationValue) * local, localScaleValue);
        }

        public Matrix4x4 localToWorldMatrix => Affine(TransformVector(Vector3.right), TransformVector(Vector3.up), TransformVector(Vector3.forward), position);

        public Matrix4x4 worldToLocalMatrix => Affine(InverseVector(Vector3.right), InverseVector(Vector3.up), InverseVector(Vector3.forward), InverseTransformPoint(Vector3.zero));

        public int GetSiblingIndex() { return Siblings.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        private List<Transform> Siblings => parentRef == null ? roots : parentRef.children;

        private static Vector3 Divide(Vector3 value, Vector3 scale)
        {
            return new Vector3(scale.x == 0f ? 0f : value.x / scale.x, scale.y == 0f ? 0f : value.y / scale.y, scale.z == 0f ? 0f : value.z / scale.z);
        }

        private static Matrix4x4 Affine(Vector3 x, Vector3 y, Vector3 z, Vector3 t)
        {
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z,
                m01 = y.x, m11 = y.y, m21 = y.z,
                m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = t.x, m13 = t.y, m23 = t.z,
                m33 = 1f
            };
        }

        internal void Detach()
        {
            if (parentRef != null) parentRef.children.Remove(this);
            else roots.Remove(this);
            parentRef = null;
        }

        // A RectTransform added to a GameObject takes the place of its Transform.
        internal void TakeOver(Transform old)
        {
            localPositionValue = old.localPositionValue;
            localRotationValue = old.localRotationValue;
            localScaleValue = old.localScaleValue;
            parentRef = old.parentRef;
            List<Transform> siblings = old.Siblings;
            siblings[siblings.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children) child.parentRef = this;
        }

        internal void CollectTree(List<GameObject> into)
        {
            into.Add(owner);
            foreach (Transform child in children) child.CollectTree(into);
        }

        // Sends the activation messages through the part of the hierarchy whose active state changed.
        internal void PropagateActivation(bool active)
        {
            foreach (Component component in owner.components.ToArray())
            {
                if (!(component is MonoBehaviour behaviour) || behaviour.destroyed) continue;
                if (active)
                {
                    if (owner.activeInHierarchy) behaviour.Activate();
                }
                else
                {
                    if (behaviour.awoken && behaviour.enabledSelf) behaviour.SendLifeCycle("OnDisable");
                    behaviour.StopAllCoroutines();
                }
            }
            foreach (Transform child in children.ToArray())
            {
                if (child.owner.activeSelf) child.PropagateActivation(active);
            }
        }
    }
}
