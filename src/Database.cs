/*
 * Stores game data records under string ids in sorted key order, and keeps a wrapped array of
 * those keys. The key array is rebuilt whenever an id is added or removed. The JSON constructor
 * takes the deserialized dictionary and key wrapper, and rebuilds the keys if their count
 * disagrees.
 */
using System;
using System.Collections.Generic;
using Mitevel.Basics;
using Newtonsoft.Json;
using System.Linq;

[Serializable]
public class Database<T> where T:IGameData, new()
{
        public SortedDictionary<string,T> database;
        public StringArrayWrapper DatabaseKeys { get; private set; }
        /// <summary>
        /// The SortedDictionary indexer throws KeyNotFoundException for an unknown id.
        /// </summary>
        public T GetData(string id){return database[id];}
        public void SaveData(string id, T newData)
        { 
                // Replacing an existing id leaves the key set unchanged, so the key array is only
                // rebuilt on insertion.
                if(database.ContainsKey(id))
                        database[id] = newData;
                else{
                        database.Add(id, newData); DatabaseKeys.value = GetKeys();}
        }
        public void RemoveData(string id)
        {
                if(database.ContainsKey(id))
        {
                database.Remove(id);
                DatabaseKeys.value = GetKeys();
        }
        }
        public T[] GetValues(){return database.Values.ToArray();}
        public bool ContainsKey(string id){return database.ContainsKey(id);}
        private string[] GetKeys(){return database.Keys.ToArray();}
        public Database(){
                database = new SortedDictionary<string, T>();
                DatabaseKeys = new StringArrayWrapper(new string[0]);
        }
        [JsonConstructor]
        public Database(SortedDictionary<string, T> database, StringArrayWrapper DatabaseKeys){
                this.database = database; this.DatabaseKeys = DatabaseKeys;
                // Compares counts only, so a mismatch in length triggers a rebuild from the
                // dictionary's sorted keys.
                if(DatabaseKeys.value.Length != database.Keys.Count)
                {WLog.Log("Editor: refreshing database keys", WLog.LogLevel.fundamental); DatabaseKeys.value = GetKeys();}
        }
}
