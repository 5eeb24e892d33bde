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

    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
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
            // This stub returns a new empty mesh that only takes its name from sharedMesh, and it
            // leaves sharedMesh unchanged. Unity instead duplicates the shared mesh's data, or
            // makes a new mesh if there is none, and assigns that copy to sharedMesh.
            get
            {
                if (engineMesh == null)
                    engineMesh = new Mesh { name = sharedMesh != null ? sharedMesh.name + " Instance" : "Mesh" };
                return engineMesh;
            }
            // Setting mesh here leaves sharedMesh untouched, whereas in Unity it also becomes the
            // shared mesh.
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

        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineTextureMode textureMode { get; set; }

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

    // Per-renderer shader values, by property name.
    public sealed class MaterialPropertyBlock
    {
        Dictionary<string, object> values = new Dictionary<string, object>();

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
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetVector(string name, Vector4 value) { values[name] = value; }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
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

    // Colour and alpha keys over [0, 1]; Evaluate blends between the keys around a time.
    [Serializable]
    public class Gradient
    {
        GradientColorKey[] engineColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] engineAlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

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
                float span = keyTime(keys[i]) - keyTime(keys[i - 1]);
                float t = span <= 0f ? 1f : (time - keyTime(keys[i - 1])) / span;
                Vector4 a = value(keys[i - 1]), b = value(keys[i]);
                return a + (b - a) * t;
            }
            return value(keys[keys.Length - 1]);
        }
    }

    // Only kept and handed on: nothing is drawn.
    [Serializable]
    public class AnimationCurve
    {
    }
}
