/*
 * Holds a map editor layout: an id, a MapSize, a width-by-height grid of MapLayoutNode, each with
 * a position and MapRoom.Exits links, and a room count. Both classes are serializable, and the
 * JsonConstructor tells Newtonsoft.Json which constructor to use when reading a layout. Clone
 * builds an independent grid by cloning node by node.
 */
using Newtonsoft.Json;
using System;
using Mitevel.Basics;
using static Mitevel.Transposition.MapEditor.MapLayoutDataOld;

namespace Mitevel.Transposition.MapEditor
{
    [Serializable]
    public class MapLayoutDataOld : IGameData
    {
        public string Id { get; set; }
        public MapSize mapSize;
        public MapLayoutNode[,] nodes;
        public int width;
        public int height;
        public int roomCount;

        public MapLayoutDataOld()
        {
            this.Id = "";
            this.mapSize = MapSize.SMALL;
            this.nodes = null;
            this.width = 0;
            this.height = 0;
            this.roomCount = 0;
        }

        /// <summary>
        /// Newtonsoft.Json matches JSON properties to these parameters by name, so renaming a
        /// parameter stops saved layouts from filling that field.
        /// </summary>
        [JsonConstructor]
        public MapLayoutDataOld(string Id, MapSize mapSize, MapLayoutNode[,] nodes, int width, int height, int roomCount)
        {
            this.Id = Id;
            this.mapSize = mapSize;
            this.nodes = nodes;
            this.width = width;
            this.height = height;
            this.roomCount = roomCount;
        }

        public IGameData Clone()
        {
            MapLayoutDataOld mapLayoutData = new MapLayoutDataOld();
            // string.Clone returns the same instance, which immutability makes harmless to share;
            // a null Id makes this line throw.
            mapLayoutData.Id = (string)this.Id.Clone();
            mapLayoutData.mapSize = this.mapSize;
            // The copy's grid is sized from width and height, not from the source array, so nodes
            // must be at least that large with no null entries, or the loop throws; a 3 by 2
            // layout clones six nodes.
            mapLayoutData.nodes = new MapLayoutNode[this.width, this.height];
            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    mapLayoutData.nodes[i, j] = this.nodes[i, j].Clone();
                }
            }

            mapLayoutData.width = this.width;
            mapLayoutData.height = this.height;
            mapLayoutData.roomCount = roomCount;
            return mapLayoutData;
        }

        public enum MapSize
        {
            SMALL,
            MEDIUM,
            LARGE
        }
    }

    [Serializable]
    public class MapLayoutNode
    {
        public Position2D position;
        public MapRoom.Exits links;

        public MapLayoutNode Clone()
        {
            return new MapLayoutNode(this.position, this.links);
        }

        public MapLayoutNode(Position2D position, MapRoom.Exits links)
        {
            this.position = position;
            this.links = links;
        }

        public MapLayoutNode(Position2D position)
        {
            this.position = position;
            // Nodes made without links start at MapRoom.Exits.NONE; global:: resolves MapRoom from
            // the global namespace rather than from any MapRoom inside Mitevel.Transposition.
            this.links = global::MapRoom.Exits.NONE;
        }

        public MapLayoutNode()
        {
            this.position = Position2D.zero;
            this.links = global::MapRoom.Exits.NONE;
        }
    }
}
