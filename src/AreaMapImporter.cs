/*
 * Builds and maintains, in the Unity editor, a set of UI node and link objects that mirror one
 * AreaMap loaded from data. UpdateMap and KillDeadLinks each attach a GameDataSaveManager to this
 * object, load the map database, look up mapId and remove the manager after a successful pass.
 * UpdateMap walks the map breadth-first from its starting area. It creates nodes through
 * InstantiateArea and joins them through LinkAreas, then may prune unreached nodes through
 * RemoveNode. areaNodes, keyed by area id, is the shared record of which node objects exist.
 */
#define ENABLE_LOGS
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Image = UnityEngine.UI.Image;
using RectTransform = UnityEngine.RectTransform;
using Sprite = UnityEngine.Sprite;
using Toggle = UnityEngine.UI.Toggle;

/// <summary>
/// Lets Unity run this component in edit mode; UpdateMap and KillDeadLinks return at once while the
/// game is playing.
/// </summary>
[ExecuteInEditMode]
public class AreaMapImporter : MonoBehaviour
{
    /// <summary>
    /// Key of the AreaMap to import; when the database lacks it, both loaders log an error and
    /// stop.
    /// </summary>
    public string mapId = "Test";
    public string mapHash;

    [SerializeField] private Transform _areaParent;
    [SerializeField] private Transform _linkParent;
    [SerializeField] private GameObject _areaPrefab;
    [SerializeField] private GameObject _linkPrefab;
    /// <summary>
    /// When false, UpdateMap destroys every node whose area the walk did not reach; when true, such
    /// nodes are kept.
    /// </summary>
    [SerializeField] private bool _overrideExistingGraphics;

    /// <summary>
    /// Scale from map coordinates to anchored position: an area at (1.5, -2) is placed at (150,
    /// -200).
    /// </summary>
    private int _sizeMultiplier = 100;

    /// <summary>
    /// Concrete non-generic subclass so that Unity's serializer can store the dictionary with the
    /// scene.
    /// </summary>
    [Serializable]
    public class StringAreaNodeDict : SerializableDictionary<string, AreaMenuNode>
    {
    }
    /// <summary>
    /// Area id to scene node. UpdateMap skips areas already listed here, so re-running an import
    /// keeps existing nodes and their positions.
    /// </summary>
    public StringAreaNodeDict areaNodes;

    GameDataSaveManager _saveManager;
    public void UpdateMap()
    {
        if (Application.isPlaying) return;

        if (_saveManager == null)
        {
            _saveManager = gameObject.AddComponent<GameDataSaveManager>();
        }

        Database<AreaMap> map = _saveManager.GetDataFromFile<AreaMap>();

        // Array.Find returns null when no key matches, which is how a missing map is caught before
        // GetData is called.
        if (Array.Find(map.DatabaseKeys.value, (string x) => x == mapId) == null)
        {
            WLog.LogError("Error: couldn't find area map " + mapId + " in database", WLog.LogLevel.fundamental);
            return;
        }

        AreaMap areaMap = map.GetData(mapId);

        if (areaNodes == null)
        {
            areaNodes = new StringAreaNodeDict();
        }
        // Serves as the visited set of the walk and, for each area id, lists the neighbours
        // already joined to it in either direction, so each pair of areas reaches LinkAreas once.
        Dictionary<string, List<string>> areasAndLinks = new Dictionary<string, List<string>>();

        // Breadth-first walk over outgoing links; only areas reachable from the starting area get
        // nodes.
        Queue<Area> areas = new Queue<Area>();
        Area area = areaMap.Areas[areaMap.StartingAreaId];
        areas.Enqueue(area);
        if (!areaNodes.ContainsKey(areaMap.StartingAreaId))
        {
            InstantiateArea(area);
        }
        areasAndLinks.Add(areaMap.StartingAreaId, new List<string>());
        while (areas.Count > 0)
        {
            Area nextOutArea = areas.Dequeue();
            foreach (string s in nextOutArea.OutgoingAreaLinks.Keys)
            {
                Area next = areaMap.Areas[s];
                // First sighting of this area: queue it and ensure it has a node before linking,
                // since LinkAreas looks up both ends in areaNodes.
                if (!areasAndLinks.ContainsKey(s))
                {
                    areas.Enqueue(next);
                    if (!areaNodes.ContainsKey(s))
                    {
                        InstantiateArea(next);
                    }
                    areasAndLinks.Add(s, new List<string>());
                }
                // Example: S links out to A and A links back to S. Processing S links S and A and
                // records each under the other, so A's link back to S is skipped later.
                if (!areasAndLinks[nextOutArea.Id].Contains(s))
                {
                    // The link is made two-way when the target also lists the current area among
                    // its incoming links.
                    bool bidirectional = next.IncomingAreaLinks.ContainsKey(nextOutArea.Id);
                    LinkAreas(nextOutArea, next, bidirectional);
                    areasAndLinks[s].Add(nextOutArea.Id);
                    areasAndLinks[nextOutArea.Id].Add(s);
                }
            }
        }

        if (!_overrideExistingGraphics)
        {
            // Ids are gathered first so that areaNodes is not changed by RemoveNode while its keys
            // are being enumerated.
            List<string> toDestroy = new List<string>();
            foreach (string id in areaNodes.Keys)
            {
                if (!areasAndLinks.ContainsKey(id))
                {
                    toDestroy.Add(id);
                }
            }

            int count = toDestroy.Count;
            for (int i = 0; i < count; i++)
            {
                RemoveNode(toDestroy[i]);
            }
        }

        mapHash = areaMap.Hash;


        DestroyImmediate(_saveManager);
    }

    /// <summary>
    /// Instantiates a node under _areaParent, names it after the area, gives it empty link
    /// dictionaries and registers it under the area id; callers check areaNodes first.
    /// </summary>
    private void InstantiateArea(Area area)
    {
        GameObject instance = Instantiate(_areaPrefab, _areaParent);
        AreaMenuNode node = instance.GetComponent<AreaMenuNode>();
        node.gameObject.name = area.Name;

        node.outgoingLinks = new AreaMenuNode.StringAreaLinkDict();
        node.incomingLinks = new AreaMenuNode.StringAreaLinkDict();

        node.areaId = area.Id;

        node.rt = instance.GetComponent<RectTransform>();

        areaNodes.Add(area.Id, node);
        // The position is set only on creation, so later imports leave a moved node where it is.
        node.rt.anchoredPosition = new Vector2(area.xPos * _sizeMultiplier, area.yPos * _sizeMultiplier);
    }

    private void UpdateArea(Area area)
    {
        areaNodes[area.Id].gameObject.name = area.Name;
    }

    /// <summary>
    /// Uses one link object for both nodes: a's outgoing and b's incoming entry, plus a's incoming
    /// and b's outgoing entry when bidirectional.
    /// </summary>
    private void LinkAreas(Area a, Area b, bool bidirectional)
    {
        string idA = a.Id;
        string idB = b.Id;

        // The name encodes direction, such as "Hall-->Crypt" or "Hall<-->Crypt", and is how an
        // existing link is found again.
        string linkName = bidirectional ? a.Name + "<-->" + b.Name : a.Name + "-->" + b.Name;

        bool alreadyExists = _linkParent.Find(linkName)?.GetComponent<AreaMenuLink>() != null;

        AreaMenuLink link = _linkParent.Find(linkName)?.GetComponent<AreaMenuLink>() ?? Instantiate(_linkPrefab, _linkParent).GetComponent<AreaMenuLink>();

        AreaMenuNode nodeA = areaNodes[idA];
        AreaMenuNode nodeB = areaNodes[idB];

        if (!alreadyExists)
        {
            // A new link starts midway between its nodes: nodes at (0, 0) and (200, 100) put it at
            // (100, 50). A reused link keeps its position.
            link.GetComponent<RectTransform>().anchoredPosition = (nodeA.rt.anchoredPosition + nodeB.rt.anchoredPosition) * 0.5f;
        }
        
        link.linkDir = AreaMenuLink.AreaLinkDir.a_b;
        link.areaA   = idA;
        link.areaB   = idB;

        // Existing entries are overwritten so that they point at the link found or made in this
        // call.
        if (!nodeA.outgoingLinks.ContainsKey(idB))
        {
            nodeA.outgoingLinks.Add(idB, link);
        }
        else
        {
            nodeA.outgoingLinks[idB] = link;
        }

        if (!nodeB.incomingLinks.ContainsKey(idA))
        {
            nodeB.incomingLinks.Add(idA, link);
        }
        else 
        {
            nodeB.incomingLinks[idA] = link;
        }

        if (bidirectional)
        {
            if (!nodeA.incomingLinks.ContainsKey(idB))
            {
                nodeA.incomingLinks.Add(idB, link);
            }
            else
            {
                nodeA.incomingLinks[idB] = link;
            }

            if (!nodeB.outgoingLinks.ContainsKey(idA))
            {
                nodeB.outgoingLinks.Add(idA, link);
            }
            else
            {
                nodeB.outgoingLinks[idA] = link;
            }

            link.linkDir = AreaMenuLink.AreaLinkDir.both;
            link.gameObject.name = a.Name + "<-->" + b.Name;
            return;
        }
        link.gameObject.name = a.Name + "-->" + b.Name;
    }




    /// <summary>
    /// Removes the node's id from each neighbour's link dictionaries, destroys the node's link
    /// objects, then the node itself.
    /// </summary>
    public void RemoveNode(string id)
    {
        if (!areaNodes.ContainsKey(id))
        {
            WLog.LogError("Trying to delete progression menu node that's not in the dictionary - " + id, WLog.LogLevel.fundamental);
            return;
        }

        AreaMenuNode nodeToRemove = areaNodes[id];

        // Unity's null test is also true for a destroyed node; then only the stale entry is
        // dropped.
        if (nodeToRemove == null)
        {
            areaNodes.Remove(id);
            return;
        }

        if (nodeToRemove.outgoingLinks != null)
        {
            foreach (string outgoingId in nodeToRemove.outgoingLinks.Keys)
            {
                areaNodes[outgoingId].incomingLinks.Remove(id);
                DestroyImmediate(nodeToRemove.outgoingLinks[outgoingId].gameObject);
            }
        }
        if (nodeToRemove.incomingLinks != null)
        {
            foreach (string incomingId in nodeToRemove.incomingLinks.Keys)
            {
                areaNodes[incomingId].outgoingLinks.Remove(id);
                // A two-way link is the same object in both dictionaries and may already be
                // destroyed by the outgoing loop; Unity reports it as null here.
                if (nodeToRemove.incomingLinks[incomingId] != null)
                {
                    DestroyImmediate(nodeToRemove.incomingLinks[incomingId].gameObject);
                }
            }
        }

        areaNodes.Remove(id);
        DestroyImmediate(nodeToRemove.gameObject);
    }

    private void DeleteAll()
    {
        if (areaNodes != null)
        {
            areaNodes.Clear();
        }

        int count = _areaParent.childCount;
        // DestroyImmediate detaches the child at once, so index 0 holds a new child on each pass.
        for (int i = 0; i < count; ++i)
        {
            DestroyImmediate(_areaParent.GetChild(0).gameObject);
        }

        count = _linkParent.childCount;
        for (int i = 0; i < count; ++i)
        {
            DestroyImmediate(_linkParent.GetChild(0).gameObject);
        }
    }

    /// <summary>
    /// Drops link-dictionary entries whose neighbour id is missing from the area's links in the
    /// stored map; link objects in the scene stay in place.
    /// </summary>
    public void KillDeadLinks()
    {
        if (Application.isPlaying) return;
        if (areaNodes == null) return;

        if (_saveManager == null)
        {
            _saveManager = gameObject.AddComponent<GameDataSaveManager>();
        }

        Database<AreaMap> map = _saveManager.GetDataFromFile<AreaMap>();

        if (Array.Find(map.DatabaseKeys.value, (string x) => x == mapId) == null)
        {
            WLog.LogError("Error: couldn't find area map " + mapId + " in database", WLog.LogLevel.fundamental);
            return;
        }

        AreaMap areaMap = map.GetData(mapId);
        foreach (string id in areaNodes.Keys)
        {
            AreaMenuNode current = areaNodes[id];
            // Every node's areaId must still be a key in the loaded map's Areas.
            Area area = areaMap.Areas[current.areaId];

            List<string> outgoingToRemove = new List<string>();
            foreach (string out_id in current.outgoingLinks.Keys)
            {
                if (!area.OutgoingAreaLinks.ContainsKey(out_id))
                {
                    outgoingToRemove.Add(out_id);
                }
            }
            foreach (string remove_id in outgoingToRemove)
            {
                current.outgoingLinks.Remove(remove_id);
            }

            List<string> incomingToRemove = new List<string>();
            foreach (string in_id in current.incomingLinks.Keys)
            {
                if (!area.IncomingAreaLinks.ContainsKey(in_id))
                {
                    incomingToRemove.Add(in_id);
                }
            }
            foreach (string remove_id in incomingToRemove)
            {
                current.incomingLinks.Remove(remove_id);
            }
        }

        DestroyImmediate(_saveManager);
    }
}
