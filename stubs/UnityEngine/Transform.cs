// Stand-in for Unity's UnityEngine.Transform: position, rotation and scale of an object, and its place among its parent's children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform engineParent;
        internal readonly List<Transform> engineChildren = new List<Transform>();
        internal Vector3 engineLocalPosition;
        Quaternion engineLocalRotation = Quaternion.identity;
        Vector3 engineLocalScale = Vector3.one;

        internal Transform()
        {
        }

        // RectTransform keeps its position relative to its anchors instead.
        internal virtual Vector3 GetLocalPosition()
        {
            return engineLocalPosition;
        }

        internal virtual void SetLocalPosition(Vector3 value)
        {
            engineLocalPosition = value;
        }

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); }
        }

        public Quaternion localRotation
        {
            get { return engineLocalRotation; }
            set { engineLocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return engineLocalScale; }
            set { engineLocalScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return engineLocalRotation.eulerAngles; }
            set { engineLocalRotation = Quaternion.Euler(value); }
        }

        public Vector3 position
        {
            get { return engineParent == null ? localPosition : engineParent.TransformPoint(localPosition); }
            set { localPosition = engineParent == null ? value : engineParent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return engineParent == null ? engineLocalRotation : engineParent.rotation * engineLocalRotation; }
            set { engineLocalRotation = engineParent == null ? value : Quaternion.Inverse(engineParent.rotation) * value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            // Multiplies the local scales axis by axis up the chain and ignores rotation; Unity
            // derives lossyScale from the world matrix, so the two differ under a rotated parent
            // with non-uniform scale.
            get { return engineParent == null ? engineLocalScale : Vector3.Scale(engineParent.lossyScale, engineLocalScale); }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = engineLocalRotation * Vector3.Scale(engineLocalScale, point) + localPosition;
            return engineParent == null ? inParent : engineParent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = engineParent == null ? point : engineParent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(engineLocalRotation) * (inParent - localPosition);
            return new Vector3(Divide(unrotated.x, engineLocalScale.x), Divide(unrotated.y, engineLocalScale.y), Divide(unrotated.z, engineLocalScale.z));
        }

        static float Divide(float value, float by)
        {
            return by == 0f ? 0f : value / by;
        }

        // Turns by Euler angles about the object's own axes.
        public void Rotate(Vector3 eulers)
        {
            engineLocalRotation = engineLocalRotation * Quaternion.Euler(eulers);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            Rotate(new Vector3(xAngle, yAngle, zAngle));
        }

        // Hierarchy
        public Transform parent
        {
            get { return engineParent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.engineParent != null)
                    t = t.engineParent;
                return t;
            }
        }

        public int childCount
        {
            get { return engineChildren.Count; }
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == engineParent)
                return;
            for (Transform t = parent; t != null; t = t.engineParent)
                if (t == this)
                {
                    Debug.LogError("A Transform can't become a child of itself or of its children.");
                    return;
                }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            int oldScene = root.gameObject.engineScene;
            if (engineParent != null)
                engineParent.engineChildren.Remove(this);
            engineParent = parent;
            if (parent != null)
                parent.engineChildren.Add(this);
            else
                gameObject.engineScene = oldScene;
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent == null ? Vector3.one : parent.lossyScale;
                engineLocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            Lifecycle.RefreshHierarchy(gameObject);
        }

        // A placeholder (see SceneFill) adds the blank children it lacks up to the index asked for.
        public Transform GetChild(int index)
        {
            while (index >= engineChildren.Count && index >= 0 && gameObject.enginePlaceholder && !gameObject.engineDestroyed)
                SceneFill.NewObject("GameObject", gameObject);
            if (index < 0 || index >= engineChildren.Count)
                throw new UnityException("Transform child out of bounds");
            return engineChildren[index];
        }

        // A name, or a path of names separated by '/', among the children (inactive ones included); a placeholder adds a missing child.
        public Transform Find(string n)
        {
            if (n == null)
                return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                    continue;
                Transform next = null;
                foreach (Transform child in current.engineChildren)
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                if (next == null)
                {
                    // A placeholder (see SceneFill) stands for an object whose named children the scene held: asked for one it lacks, it adds a blank one.
                    if (!current.gameObject.enginePlaceholder || current.gameObject.engineDestroyed)
                        return null;
                    next = SceneFill.NewObject(part, current.gameObject).transform;
                }
                current = next;
            }
            return current;
        }

        public int GetSiblingIndex()
        {
            return engineParent == null ? SceneManagement.SceneManager.RootIndex(gameObject) : engineParent.engineChildren.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            // A root object is left where it is here, while Unity also reorders root objects
            // within their scene.
            if (engineParent == null)
                return;
            List<Transform> siblings = engineParent.engineChildren;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerates a copy of the child list, so reparenting or destroying children during a
            // foreach does not change the pass; Unity's enumerator reads the live children by
            // index.
            return new List<Transform>(engineChildren).GetEnumerator();
        }
    }
}
