// Stand-in for the Unity engine's Transform: a parent/child tree with plain local values
// (world values are composed from the parents' position, rotation and scale).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        private Transform parentValue;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentValue; } set { SetParent(value); } }
        public Transform root { get { Transform t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) { return Children[index]; }
        public int GetSiblingIndex() { return parentValue == null ? 0 : parentValue.Children.IndexOf(this); }
        public void SetSiblingIndex(int index) { if (parentValue == null) return; parentValue.Children.Remove(this); parentValue.Children.Insert(System.Math.Min(index, parentValue.Children.Count), this); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
        public bool IsChildOf(Transform parent) { for (Transform t = this; t != null; t = t.parentValue) if (t == parent) return true; return false; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentValue)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position; Quaternion rot = rotation;
            parentValue?.Children.Remove(this);
            parentValue = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (wasActive != gameObject.activeInHierarchy) gameObject.NotifyActive(gameObject.activeInHierarchy);
        }

        public Vector3 position
        {
            get { return parentValue == null ? localPosition : parentValue.TransformPoint(localPosition); }
            set { localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentValue == null ? localRotation : parentValue.rotation * localRotation; }
            set { localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value; }
        }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Translate(Vector3 t) { localPosition += t; }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) { return Find(n); }

        internal void CopyFrom(Transform other) { localPosition = other.localPosition; localRotation = other.localRotation; localScale = other.localScale; }
    }

    public partial class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }
}
