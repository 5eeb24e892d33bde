// Stand-in for Unity's Localization package tables (UnityEngine.Localization.Tables): TableReference, TableEntryReference, StringTable read from a JSON file under Assets/Resources, StringTableEntry.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        [SerializeField] string m_TableCollectionName;

        public string TableCollectionName => m_TableCollectionName;

        /// <summary>
        /// Tables are named by collection name alone here; the package also refers to them by GUID.
        /// </summary>
        public static implicit operator TableReference(string tableCollectionName)
            => new TableReference { m_TableCollectionName = tableCollectionName };

        public static implicit operator string(TableReference tableReference) => tableReference.m_TableCollectionName;
    }

    [Serializable]
    public struct TableEntryReference
    {
        [SerializeField] string m_Key;

        public string Key => m_Key;

        /// <summary>
        /// Entries are named by key alone here; the package also refers to them by a numeric key
        /// id.
        /// </summary>
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { m_Key = key };
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; set; }
    }

    // One table of one locale: the file Assets/Resources/Localization/<table>_<locale code>.json, a JSON object of key to text.
    // Without such a file every key stands for itself.
    public class StringTable
    {
        readonly Dictionary<string, StringTableEntry> entries;

        internal StringTable(string tableCollectionName, string localeCode)
        {
            TableCollectionName = tableCollectionName;
            TextAsset file = Resources.Load<TextAsset>("Localization/" + tableCollectionName + "_" + localeCode);
            if (file == null)
                return;
            entries = new Dictionary<string, StringTableEntry>();
            foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(file.text))
                entries[pair.Key] = new StringTableEntry(pair.Key, pair.Value);
        }

        public string TableCollectionName { get; }

        public StringTableEntry GetEntry(string key)
        {
            if (key == null)
                return null;
            if (entries == null)
                return new StringTableEntry(key, key);
            return entries.TryGetValue(key, out StringTableEntry entry) ? entry : null;
        }
    }
}
