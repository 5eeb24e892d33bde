// Stand-in for Unity's asset types (Sprite, Texture, Texture2D, Material, Shader, Mesh, AudioClip, Font, TextAsset, RuntimeAnimatorController): blank placeholders, since the game's art is not in the source.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; } = 4;
        public virtual int height { get; set; } = 4;
    }

    public class Texture2D : Texture
    {
        public Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture
        {
            get { return new Texture2D(4, 4); }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; } = new Texture2D();
        public Rect rect { get { return new Rect(0f, 0f, texture.width, texture.height); } }
        public Vector2 pivot { get; set; }
        public float pixelsPerUnit { get; set; } = 100f;
        public Bounds bounds { get { return new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f)); } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, pivot = pivot };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            return MaterialPropertyBlock.PropertyId(name);
        }
    }

    // A material keeps the values set on it; a property never set reads as zero, as on a shader that lacks it.
    public class Material : Object
    {
        internal readonly Dictionary<string, object> engineValues = new Dictionary<string, object>();

        public Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> entry in source.engineValues)
                engineValues[entry.Key] = entry.Value;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public int renderQueue { get; set; } = 2000;

        T Get<T>(string name)
        {
            return engineValues.TryGetValue(name, out object v) && v is T t ? t : default;
        }

        public bool HasProperty(string name) { return engineValues.ContainsKey(name); }
        public bool HasProperty(int nameID) { return HasProperty(MaterialPropertyBlock.PropertyName(nameID)); }
        public float GetFloat(string name) { return Get<float>(name); }
        public float GetFloat(int nameID) { return GetFloat(MaterialPropertyBlock.PropertyName(nameID)); }
        public void SetFloat(string name, float value) { engineValues[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(MaterialPropertyBlock.PropertyName(nameID), value); }
        public int GetInt(string name) { return (int)Get<float>(name); }
        public void SetInt(string name, int value) { engineValues[name] = (float)value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public Color GetColor(int nameID) { return GetColor(MaterialPropertyBlock.PropertyName(nameID)); }
        public void SetColor(string name, Color value) { engineValues[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(MaterialPropertyBlock.PropertyName(nameID), value); }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public void SetVector(string name, Vector4 value) { engineValues[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(MaterialPropertyBlock.PropertyName(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public void SetTexture(string name, Texture value) { engineValues[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(MaterialPropertyBlock.PropertyName(nameID), value); }
        public void EnableKeyword(string keyword) { engineValues["keyword:" + keyword] = 1f; }
        public void DisableKeyword(string keyword) { engineValues.Remove("keyword:" + keyword); }
        public bool IsKeywordEnabled(string keyword) { return engineValues.ContainsKey("keyword:" + keyword); }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        public void Clear()
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            colors = new Color[0];
            uv = new Vector2[0];
        }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class Font : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    // A text file under Assets/Resources, as Resources.Load returns it.
    public class TextAsset : Object
    {
        readonly string engineText;
        readonly byte[] engineBytes;

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            engineText = text ?? "";
            engineBytes = System.Text.Encoding.UTF8.GetBytes(engineText);
        }

        internal TextAsset(string text, byte[] bytes)
        {
            engineText = text;
            engineBytes = bytes;
        }

        public string text
        {
            get { return engineText; }
        }

        public byte[] bytes
        {
            get { return engineBytes; }
        }

        public override string ToString()
        {
            return engineText;
        }
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }

        public bool Contains(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            return point.x >= lo.x && point.x <= hi.x && point.y >= lo.y && point.y <= hi.y && point.z >= lo.z && point.z <= hi.z;
        }
    }
}
