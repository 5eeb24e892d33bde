using System;
using System.Collections.Generic;
using Mitevel.Patterns;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pool of text objects under this transform. Ids only grow and are never reused, so a stale id
/// held after release cannot match a newer object.
/// </summary>
public class TextObjectPool : MonoBehaviour
{
    #region Fields & Properties

    [SerializeField] private GameObject textObjectPrefab = null;

    // A dictionary of objects that are currently active
    private Dictionary<int, TextObject> activeObjects = null;

    // A stack of instantiated prefabs
    private Stack<TextObject> instantiatedObjects = null;

    // How many objects should the pool contain at start
    private const int INITIAL_INSTANCE_NUMBER = 30;

    private Transform parentTransform = null;

    private int activeObjectsCount = 0, instantiatedObjectsCount = 0, currentId = 0;

    #endregion

    #region Manager Methods

    public void Initialize()
    {
        activeObjects = new Dictionary<int, TextObject>();
        instantiatedObjects = new Stack<TextObject>();
        parentTransform = transform;
        activeObjectsCount = 0;
        instantiatedObjectsCount = 0;
        currentId = 0;

        for(int i = 0; i < INITIAL_INSTANCE_NUMBER; i++)
        {
            InstantiateNewObject();
        }
    }

    public void ReleaseObject(int id)
    {
        // Releasing twice, or releasing an id from before Initialize, only logs a warning.
        if(!activeObjects.ContainsKey(id))
        {
            WLog.LogWarning($"TextObjectPool.ReleaseObject() - trying to release object with unknown id", WLog.LogLevel.fundamental);
            return;
        }

        // Reparents back under the pool, since DisplayText moves active objects onto the world or
        // overlay canvas.
        activeObjects[id].RectTransform.SetParent(parentTransform);
        ReleasePrefabInstance(activeObjects[id]);
        activeObjects.Remove(id);
    }

    #endregion

    #region Pool Methods

    /// <summary>
    /// Retrieve a TextObject from the pool, instantiating a new 
    /// one if the pool doesn't contain any available instances.
    /// </summary>
    /// <returns>A TextObject ready to be used.</returns>
    public TextObject GetPrefabInstance()
    {
        // The pool grows on demand and never shrinks. Free count is instantiated minus active, so
        // with 30 made and 30 active the 31st request creates a new object.
        if(activeObjectsCount >= instantiatedObjectsCount)
        {
            InstantiateNewObject();
        }
        TextObject textObject = instantiatedObjects.Pop();
        textObject.Initialize(currentId, ReleaseObject);
        activeObjects.Add(currentId, textObject);
        currentId++;
        activeObjectsCount++;
        return textObject;
    }

    public bool IsObjectActive(int id)
    {
        return activeObjects.ContainsKey(id);
    }

    /// <summary>
    /// Release a TextObject from the active objects, and add it 
    /// to the pool.
    /// </summary>
    private void ReleasePrefabInstance(TextObject prefabInstance)
    {
        instantiatedObjects.Push(prefabInstance);
        activeObjectsCount--;
    }

    private void InstantiateNewObject()
    {
        TextMeshProUGUI textMesh = Instantiate(textObjectPrefab, parentTransform).GetComponent<TextMeshProUGUI>();
        TextObject newInstance = new TextObject(textMesh);
        instantiatedObjects.Push(newInstance);
        instantiatedObjectsCount++;
    }
    #endregion
}

/// <summary>
/// Wraps one pooled text. Release goes back through the pool callback, so Initialize must have run
/// before ReleaseObject.
/// </summary>
public class TextObject
{
    public int id;
    private Action<int> releaseObject;

    public RectTransform RectTransform { get; private set; }
    public TextMeshProUGUI TextMesh { get; private set; }

    #region Constructor

    public TextObject(TextMeshProUGUI textMesh)
    {
        TextMesh = textMesh;
        RectTransform = textMesh.GetComponent<RectTransform>();
        RectTransform.gameObject.SetActive(false);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Turns the object on or off.
    /// </summary>
    public void Toggle(bool state)
    {
        RectTransform.gameObject.SetActive(state);
    }

    /// <summary>
    /// Resets the TextObject's internals and marks the object
    /// as free to use.
    /// </summary>
    public void ReleaseObject()
    {
        // Resets the visible state before returning to the pool. DisplayTextRoutine sets font,
        // size, colour, position and scale again on reuse.
        TextMesh.text = "";
        TextMesh.fontSize = 12f;
        TextMesh.color = Color.black;
        RectTransform.gameObject.SetActive(false);
        releaseObject(id);
    }

    public void Initialize(int id, Action<int> releaseAction)
    {
        this.id = id;
        releaseObject = releaseAction;
    }

    #endregion
}
