// Stand-in for Unity's renderers (Renderer, SpriteRenderer, MeshRenderer, MeshFilter, LineRenderer) and what they draw with (MaterialPropertyBlock,
// Gradient, AnimationCurve): state holders, nothing is drawn. A renderer's material is its own copy of the shared one, made on first use as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] engineShared;
        bool engineInstanced;
        MaterialPropertyBlock engineBlock;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }

        public string sortingLayerName
        {
            get { return SortingLayer.IDToName(sortingLayerID); }
            set { sortingLayerID = SortingLayer.NameToID(value); }
        }

        public Material[] sharedMaterials
        {
            get
            {
                if (engineShared == null)
                    engineShared = new[] { new Material { name = "Default-Material" } };
                return (Material[])engineShared.Clone();
            }
            set
            {
                engineShared = (Material[])value?.Clone();
                engineInstanced = false;
            }
        }

        public Material sharedMaterial
        {
            get
            {
                Material[] shared = sharedMaterials;
                return shared.Length > 0 ? shared[0] : null;
            }
            set { sharedMaterials = new[] { value }; }
        }

        public Material[] materials
        {
            get
            {
                if (!engineInstanced)
                {
                    Material[] shared = sharedMaterials;
                    for (int i = 0; i < shared.Length; i++)
                        if (shared[i] != null)
                            shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
                    engineShared = shared;
                    engineInstanced = true;
                }
                return (Material[])engineShared.Clone();
            }
            set { sharedMaterials = value; }
        }

        public Material material
        {
            get
            {
                Material[] own = materials;
                return own.Length > 0 ? own[0] : null;
            }
            set { sharedMaterial = value; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            engineBlock = properties == null ? null : properties.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (engineBlock != null)
                dest.CopyFrom(engineBlock);
        }

        public bool HasPropertyBlock()
        {
            return engineBlock != null && !engineBlock.isEmpty;
        }
    }

    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        Mesh engineMesh;

        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get
            {
                if (engineMesh == null)
                    engineMesh = new Mesh { name = sharedMesh != null ? sharedMesh.name + " Instance" : "Mesh" };
                return engineMesh;
            }
            set { engineMesh = value; }
        }
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public class LineRenderer : Renderer
    {
        Vector3[] enginePositions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public Color startColor
        {
            get { return colorGradient.Evaluate(0f); }
            set { SetEndColors(value, endColor); }
        }

        public Color endColor
        {
            get { return colorGradient.Evaluate(1f); }
            set { SetEndColors(startColor, value); }
        }

        void SetEndColors(Color start, Color end)
        {
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            colorGradient = gradient;
        }

        public float startWidth
        {
            get { return widthCurve.Evaluate(0f) * widthMultiplier; }
            set { widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth)); widthMultiplier = 1f; }
        }

        public float endWidth
        {
            get { return widthCurve.Evaluate(1f) * widthMultiplier; }
            set { widthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value)); widthMultiplier = 1f; }
        }

        public int positionCount
        {
            get { return enginePositions.Length; }
            set { Array.Resize(ref enginePositions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            enginePositions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return enginePositions[index];
        }

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, enginePositions, Math.Min(positions.Length, enginePositions.Length));
        }

        public int GetPositions(Vector3[] positions)
        {
            int count = Math.Min(positions.Length, enginePositions.Length);
            Array.Copy(enginePositions, positions, count);
            return count;
        }
    }

    // Per-renderer shader values, by property name or id (Shader.PropertyToID).
    public sealed class MaterialPropertyBlock
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        Dictionary<string, object> values = new Dictionary<string, object>();

        internal static int PropertyId(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = names.Count + 1;
                ids[name] = id;
                names.Add(name);
            }
            return id;
        }

        internal static string PropertyName(int id)
        {
            return id >= 1 && id <= names.Count ? names[id - 1] : "#" + id;
        }

        public bool isEmpty { get { return values.Count == 0; } }

        public void Clear() { values.Clear(); }

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values = new Dictionary<string, object>(other.values);
        }

        T Get<T>(string name)
        {
            return values.TryGetValue(name, out object v) && v is T t ? t : default;
        }

        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(PropertyName(nameID), value); }
        public float GetFloat(string name) { return Get<float>(name); }
        public float GetFloat(int nameID) { return GetFloat(PropertyName(nameID)); }
        public void SetInt(string name, int value) { values[name] = (float)value; }
        public int GetInt(string name) { return (int)Get<float>(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(PropertyName(nameID), value); }
        public Color GetColor(string name) { return Get<Color>(name); }
        public Color GetColor(int nameID) { return GetColor(PropertyName(nameID)); }
        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(PropertyName(nameID), value); }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public Vector4 GetVector(int nameID) { return GetVector(PropertyName(nameID)); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(PropertyName(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // Colour and alpha keys over [0, 1]; Evaluate blends between the keys around a time (or takes the next key, in Fixed mode).
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] engineColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] engineAlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])engineColorKeys.Clone(); }
            set { engineColorKeys = Sorted(value, k => k.time); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])engineAlphaKeys.Clone(); }
            set { engineAlphaKeys = Sorted(value, k => k.time); }
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = (T[])(keys ?? new T[0]).Clone();
            Array.Sort(copy, (a, b) => time(a).CompareTo(time(b)));
            return copy;
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Blend(engineColorKeys, time, k => k.time, k => (Vector4)k.color, Color.white);
            float a = Blend(engineAlphaKeys, time, k => k.time, k => new Vector4(k.alpha, 0f, 0f, 0f), new Vector4(1f, 0f, 0f, 0f)).x;
            return new Color(c.r, c.g, c.b, a);
        }

        Vector4 Blend<T>(T[] keys, float time, Func<T, float> keyTime, Func<T, Vector4> value, Vector4 none)
        {
            if (keys.Length == 0)
                return none;
            if (time <= keyTime(keys[0]))
                return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > keyTime(keys[i]))
                    continue;
                if (mode == GradientMode.Fixed)
                    return value(keys[i]);
                float span = keyTime(keys[i]) - keyTime(keys[i - 1]);
                float t = span <= 0f ? 1f : (time - keyTime(keys[i - 1])) / span;
                Vector4 a = value(keys[i - 1]), b = value(keys[i]);
                return a + (b - a) * t;
            }
            return value(keys[keys.Length - 1]);
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    // Keys over time; Evaluate follows the keys' tangents between them (a cubic Hermite curve) and holds the end values outside them.
    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] engineKeys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get { return (Keyframe[])engineKeys.Clone(); }
            set
            {
                engineKeys = (Keyframe[])(value ?? new Keyframe[0]).Clone();
                Array.Sort(engineKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length { get { return engineKeys.Length; } }

        public Keyframe this[int index] { get { return engineKeys[index]; } }

        public int AddKey(float time, float value)
        {
            return AddKey(new Keyframe(time, value));
        }

        public int AddKey(Keyframe key)
        {
            var list = new List<Keyframe>(engineKeys) { key };
            keys = list.ToArray();
            return Array.IndexOf(engineKeys, key);
        }

        public float Evaluate(float time)
        {
            if (engineKeys.Length == 0)
                return 0f;
            if (time <= engineKeys[0].time)
                return engineKeys[0].value;
            for (int i = 1; i < engineKeys.Length; i++)
            {
                Keyframe a = engineKeys[i - 1], b = engineKeys[i];
                if (time > b.time)
                    continue;
                float span = b.time - a.time;
                if (span <= 0f)
                    return b.value;
                float t = (time - a.time) / span, t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * span * a.outTangent
                    + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * span * b.inTangent;
            }
            return engineKeys[engineKeys.Length - 1].value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }
    }
}
