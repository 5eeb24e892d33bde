/*
 * Defines the progression tree's data as JSON-constructible classes. ProgressionTreeNode pairs an
 * id and lock state with gameplay data, and SerializableProgressionTreeNode holds layout and links
 * by id. SerializableProgressionTree keys both kinds by the same id, alongside a root node. Clone
 * methods build new objects and new lists, so copies can be edited apart from their source, and
 * the parameterless and id-only constructors start nodes LOCKED with empty lists.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Mitevel.ContentManagement;
using Mitevel.Transposition;

[System.Serializable]
public class ProgressionTreeNode
{

    public string id;
    public ProgressionTreeNodeData data;
    public ProgressionTreeMenu.NodeState nodeState;

    /// <summary>
    /// Copies the data through its own Clone, so the new node gets separate modifier and effect
    /// lists; data must not be null.
    /// </summary>
    public ProgressionTreeNode Clone()
    {
        return new ProgressionTreeNode
        {
            id = this.id,
            data = this.data.Clone(),
            nodeState = this.nodeState

        };
    }

    /// <summary>
    /// Json.NET calls this when it reads a node; nodeState is not a parameter, so it starts LOCKED
    /// here.
    /// </summary>
    [JsonConstructor]
    public ProgressionTreeNode(string id, ProgressionTreeNodeData data)
    {
        this.id = id;
        this.data = data;
        this.nodeState = ProgressionTreeMenu.NodeState.LOCKED;
    }

    public ProgressionTreeNode(string id)
    {

        this.id = id;
        this.data = new ProgressionTreeNodeData(id);
        this.nodeState = ProgressionTreeMenu.NodeState.LOCKED;
    }

    public ProgressionTreeNode()
    {

        this.id = "";
        this.data = new ProgressionTreeNodeData();
        this.nodeState = ProgressionTreeMenu.NodeState.LOCKED;

    }
}

/// <summary>
/// Describes a node's placement in the tree: its own id, the id of its data entry, its parent and
/// linked node ids, and its position.
/// </summary>
public class SerializableProgressionTreeNode
{

    public string id;
    public string dataNodeId;
    public string parentNodeId;
    public List<string> linkedNodeIds;
    public float instancePosX;
    public float instancePosY;

    public SerializableProgressionTreeNode Clone()
    {
        SerializableProgressionTreeNode node = new SerializableProgressionTreeNode();
        node.id = this.id;
        node.dataNodeId = this.dataNodeId;
        node.parentNodeId = this.parentNodeId;
        node.linkedNodeIds = new List<string>();
        // Builds a new list so that edits to the clone's links leave the source's list alone;
        // linkedNodeIds must not be null.
        foreach (string s in this.linkedNodeIds)
        {
            node.linkedNodeIds.Add((string)s.Clone());
        }
        node.instancePosX = this.instancePosX;
        node.instancePosY = this.instancePosY;

        return node;
    }

    [JsonConstructor]
    public SerializableProgressionTreeNode(string id, string dataNodeId, string parentNodeId, List<string> linkedNodeIds, float instancePosX, float instancePosY){
        this.id = id;
        this.dataNodeId = dataNodeId;
        this.parentNodeId = parentNodeId;
        this.linkedNodeIds = linkedNodeIds;
        this.instancePosX = instancePosX;
        this.instancePosY = instancePosY;
    }

    /// <summary>
    /// Each node built this way gets a fresh GUID as its id, so such nodes get distinct ids; the
    /// parent and data ids start null.
    /// </summary>
    public SerializableProgressionTreeNode()
    {
        this.id = System.Guid.NewGuid().ToString();
        this.dataNodeId = null;
        this.parentNodeId = null;
        this.linkedNodeIds = new List<string>();
        this.instancePosX = 0;
        this.instancePosY = 0;
    }
}



[System.Serializable]
public class ProgressionTreeNodeData
{
    public string title;
    public ProgressionTreeNodeType type; 
    public ProgressionTreeNodeImportance importance;
    /// <summary>
    /// Flags let one node belong to several sections: Melee together with Ranged is 1 | 2 = 3, and
    /// 0 means none.
    /// </summary>
    [System.Flags]
    public enum TreeSection
    {
        Melee = 1,
        Ranged = 2,
        Discipline = 4,
        Dot = 8,
        Masochism = 16,
        Summons = 32,
        Destroyer = 64,
        Sage = 128
    }
    public TreeSection treeSections;

    public List<PassiveModifier> modifiers;
    public List<string> passiveEffects;
    public int lockTier;
    public string Id { get; set; }

    /// <summary>
    /// Null modifier or effect lists become empty lists in the copy; strings are shared because
    /// they are immutable.
    /// </summary>
    public ProgressionTreeNodeData Clone()
    {
        List<PassiveModifier> newModifiers = new List<PassiveModifier>();
        if (modifiers != null)
        {
            foreach(PassiveModifier pm in modifiers)
            {
                newModifiers.Add(pm.Clone());
            }
        }

        List <string> newEffects = new List<string>();
        if(passiveEffects != null)
        {
            foreach(string s in passiveEffects)
            {
                newEffects.Add(s);
            }
        }


        return new ProgressionTreeNodeData(Id, title, type, importance, treeSections, newModifiers, newEffects, lockTier);
    }

    [JsonConstructor]
    public ProgressionTreeNodeData(string Id, string title, ProgressionTreeNodeType type, ProgressionTreeNodeImportance importance, ProgressionTreeNodeData.TreeSection treeSections, List<PassiveModifier> modifiers, List<string> passiveEffects, int lockTier)
    {
        this.Id = Id;
        this.title = title;
        this.type = type;
        this.importance = importance;
        this.treeSections = treeSections;
        this.modifiers = modifiers;
        this.passiveEffects = passiveEffects;
        this.lockTier = lockTier;
    }

    public ProgressionTreeNodeData()
    {
        Id = "";
        title = "";
        type = ProgressionTreeNodeType.ATTRIBUTE;
        importance = ProgressionTreeNodeImportance.TRANSITION;
        // Zero matches no TreeSection flag, so a new node belongs to no section.
        treeSections = 0;
        modifiers = new List<PassiveModifier>();
        passiveEffects = new List<string>();
        lockTier = 0;

    }

    public ProgressionTreeNodeData(string Id)
    {
        this.Id = Id;
        title = "";
        type = ProgressionTreeNodeType.ATTRIBUTE;
        importance = ProgressionTreeNodeImportance.TRANSITION;
        treeSections = 0;
        modifiers = new List<PassiveModifier>();
        passiveEffects = new List<string>();
        lockTier = 0;
    }
}

/// <summary>
/// Holds the whole tree as game data: a root layout node plus two dictionaries keyed by the same
/// node ids.
/// </summary>
[System.Serializable]
public class SerializableProgressionTree : IGameData
{

    public string hash;
    public SerializableProgressionTreeNode tree;
    public Dictionary<string, ProgressionTreeNode> nodesPerId;
    public Dictionary<string, SerializableProgressionTreeNode> serializableNodesPerId;

    public string Id { get; set; }

    public IGameData Clone()
    {
        SerializableProgressionTree tree = new SerializableProgressionTree();
        // Id must not be null, since Clone is called on it.
        tree.Id = (string)this.Id.Clone();
        tree.hash = this.hash;
        tree.tree = this.tree.Clone();
        tree.nodesPerId = new Dictionary<string, ProgressionTreeNode>();
        tree.serializableNodesPerId = new Dictionary<string, SerializableProgressionTreeNode>();
        // Walks only the keys of nodesPerId and looks each one up in serializableNodesPerId, so
        // every key in the first must also be in the second or the lookup throws; extra keys in
        // the second are not copied.
        foreach(string key in this.nodesPerId.Keys)
        {
            tree.nodesPerId.Add(key, this.nodesPerId[key].Clone());
            tree.serializableNodesPerId.Add(key, this.serializableNodesPerId[key].Clone());
        }


        return tree;
    }

    /// <summary>
    /// Returns a new random GUID on each call, not a value derived from the tree's contents.
    /// </summary>
    public string BuildHash()
    {
        return System.Guid.NewGuid().ToString();
    }

    [JsonConstructor]
    public SerializableProgressionTree(string Id, string hash, SerializableProgressionTreeNode tree, Dictionary<string, ProgressionTreeNode> nodesPerId, Dictionary<string, SerializableProgressionTreeNode> serializableNodesPerId){
        this.Id = Id;
        this.hash = hash;
        this.tree = tree;
        this.nodesPerId = nodesPerId;
        this.serializableNodesPerId = serializableNodesPerId;
    }

    public SerializableProgressionTree()
    {
        this.Id = "";
        this.hash = "";
        this.tree = null;
        this.nodesPerId = new Dictionary<string, ProgressionTreeNode>();
        this.serializableNodesPerId = new Dictionary<string, SerializableProgressionTreeNode>();
    }



}
