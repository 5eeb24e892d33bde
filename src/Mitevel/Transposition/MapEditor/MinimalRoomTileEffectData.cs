/*
 * Places one tile effect, by id, at a Vector2Int grid position; defaults are a zero position and
 * an empty id, Newtonsoft.Json uses the attributed constructor, and Clone copies both fields,
 * Vector2Int being a struct so the copied position is independent.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;

namespace Mitevel.Transposition.MapEditor
{
    [Serializable]
    public class MinimalRoomTileEffectData
    {
        public Vector2Int position;
        public string tileEffectId;

        public MinimalRoomTileEffectData()
        {
            this.position = Vector2Int.zero;
            this.tileEffectId = "";
        }

        [JsonConstructor]
        public MinimalRoomTileEffectData(Vector2Int position, string tileEffectId)
        {
            this.position = position;
            this.tileEffectId = tileEffectId;
        }

        public MinimalRoomTileEffectData Clone()
        {
            return new MinimalRoomTileEffectData(this.position, this.tileEffectId);
        }
    }
}
