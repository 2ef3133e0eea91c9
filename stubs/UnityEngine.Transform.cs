// Stand-in for UnityEngine's Transform and RectTransform hierarchy: only what this plug-in calls, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentField;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionField;
        Quaternion localRotationField = Quaternion.identity;
        Vector3 localScaleField = Vector3.one;

        public Vector3 localPosition { get => localPositionField; set => localPositionField = value; }
        public Quaternion localRotation { get => localRotationField; set => localRotationField = value; }
        public Vector3 localScale { get => localScaleField; set => localScaleField = value; }
        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentField) t = t.parentField; return t; } }
        public int childCount => children.Count;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
                return parentField ? parentField.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentField ? parentField.localToWorldMatrix.MultiplyPoint3x4(localPositionField) : localPositionField;
            set => localPositionField = parentField ? parentField.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentField ? parentField.rotation * localRotationField : localRotationField;
            set => localRotationField = parentField ? Quaternion.Inverse(parentField.rotation) * value : value;
        }
        /// <summary>
        /// Multiplies scales component by component and ignores rotation, so a rotated,
        /// non-uniformly scaled parent gives other values than Unity, whose lossyScale takes
        /// rotation into account.
        /// </summary>
        public Vector3 lossyScale => parentField ? Vector3.Scale(parentField.lossyScale, localScaleField) : localScaleField;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotationField.eulerAngles; set => localRotationField = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentField) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            Detach();
            if (p) { parentField = p; p.children.Add(this); }
            if (worldPositionStays)
            {
                rotation = rot; position = pos;
                var ps = parentField ? parentField.lossyScale : Vector3.one;
                localScaleField = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !wasActive);
        }
        static float Div(float a, float b) => Mathf.Abs(b) > 1e-8f ? a / b : a;
        /// <summary>Parents without moving and without waking anything: used while copying a hierarchy.</summary>
        internal void AttachTo(Transform p) { Detach(); parentField = p; p.children.Add(this); }
        void Detach() { if (parentField) parentField.children.Remove(this); parentField = null; }

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root always gives 0 here; Unity gives a root object's place among its scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parentField ? parentField.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // Has no effect on a root here, whereas Unity reorders the scene's root objects.
            if (!parentField) return;
            var list = parentField.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t; t = t.parentField) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (!c.destroyed && c.name == part) { next = c; break; }
                if (!next) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        internal void CopyFrom(Transform other)
        {
            localPositionField = other.localPositionField; localRotationField = other.localRotationField; localScaleField = other.localScaleField;
            parentField = other.parentField;
            if (parentField) parentField.children[parentField.children.IndexOf(other)] = this;
            children.AddRange(other.children);
            foreach (var c in children) c.parentField = this;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : GetComponent<Canvas>() ? new Vector2(Screen.width, Screen.height) : Vector2.zero;
        /// <summary>The rectangle in local space, from the parent's size, the anchors, the size delta and the pivot.</summary>
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                // A root canvas takes the screen size in pixels and any CanvasScaler is ignored;
                // in Unity a scaled canvas's size is the screen size divided by the scaler's scale
                // factor.
                if (!(parent is RectTransform) && GetComponent<Canvas>()) size = ParentSize;
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, starting at 1920 by 1080; Unity's Screen.width and height are read-only and
        /// report the real display or window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
