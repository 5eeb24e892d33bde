/*
 * Plain data holders: a tree node linking parent, children and a grid position with a distance to
 * a target; a room reduced to its id and entity slot number; and an item reward given by type, id,
 * rarity score and tier.
 */
using Mitevel.Basics;
using System.Collections.Generic;

public class Node
{
    public Node parent;
    public Position2D position;
    public List<Node> children;

    public int distanceToTarget;
    public Node() {}
}

public class SimplifiedRoom
{
    public string id;
    public int entitySlotNumber;

    public SimplifiedRoom(string id, int entitySlotNumber)
    {
        this.id = id;
        this.entitySlotNumber = entitySlotNumber;
    }
}

public class ItemRewardWorkable
{
    public GenericItem.eItemType type;
    public string id;
    public int rarityScore;
    public Tier tier;

    public ItemRewardWorkable(GenericItem.eItemType type, string id, int rarityScore, Tier tier)
    {
        this.type = type;
        this.id = id;
        this.rarityScore = rarityScore;
        this.tier = tier;
    }
}
