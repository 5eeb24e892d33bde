// Stand-in for Unity's asset types the game uses (Sprite, Texture, Texture2D, Material, Shader, Mesh, TextAsset): blank placeholders, since the game's art is not in the source.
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
        /// <summary>
        /// A texture made this way is 4 by 4 here; Unity's Texture2D has no constructor without a
        /// size.
        /// </summary>
        public Texture2D()
        {
        }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; } = new Texture2D();
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a shader here; Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            return new Shader { name = name };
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
            get { return Get<Texture>("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        T Get<T>(string name)
        {
            return engineValues.TryGetValue(name, out object v) && v is T t ? t : default;
        }

        /// <summary>
        /// True only for names set on this material here; Unity answers from the shader's
        /// properties, set or not.
        /// </summary>
        public bool HasProperty(string name) { return engineValues.ContainsKey(name); }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetFloat(string name, float value) { engineValues[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetColor(string name, Color value) { engineValues[name] = value; }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public void SetVector(string name, Vector4 value) { engineValues[name] = value; }
        public void SetTexture(string name, Texture value) { engineValues[name] = value; }
    }

    public class Mesh : Object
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
}
