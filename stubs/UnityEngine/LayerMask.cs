// Stand-in for Unity's UnityEngine.LayerMask and UnityEngine.SortingLayer: layer and sorting-layer names. The project's settings that named them are not in the source, so a name not yet known takes the next free slot.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        static readonly Dictionary<int, string> layerNames = new Dictionary<int, string>();

        int m_Mask;

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        public static string LayerToName(int layer)
        {
            if (layer >= 0 && layer < names.Length && names[layer] != null)
                return names[layer];
            return layerNames.TryGetValue(layer, out string n) ? n : "";
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
                return -1;
            int builtin = Array.IndexOf(names, layerName);
            if (builtin >= 0)
                return builtin;
            foreach (KeyValuePair<int, string> entry in layerNames)
                if (entry.Value == layerName)
                    return entry.Key;
            int layer = 8 + layerNames.Count;
            if (layer > 31)
                return -1;
            layerNames[layer] = layerName;
            return layer;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct SortingLayer
    {
        static readonly List<string> layers = new List<string> { "Default" };

        public int id { get; private set; }
        public string name { get { return IDToName(id); } }
        /// <summary>
        /// Ids here are positions in the list, so value, the layer's place in the order, always
        /// equals id. In Unity the id is a separate unique number, and only value gives the order.
        /// </summary>
        public int value { get { return id; } }

        public static int NameToID(string name)
        {
            if (name == null)
                return 0;
            int index = layers.IndexOf(name);
            if (index < 0)
            {
                layers.Add(name);
                index = layers.Count - 1;
            }
            return index;
        }

        public static string IDToName(int id)
        {
            return id >= 0 && id < layers.Count ? layers[id] : "<unknown layer>";
        }

    }
}
