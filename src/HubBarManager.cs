/*
 * Shows the hub bar's props according to a saved HubBarState. Awake indexes the ScriptableObject
 * data by entry name and the scene's prop objects by GameObject name, so the two sets of names
 * must match. UpdateStaticPropsState and UpdateInteractiblePropsState compare each prop's stored
 * level, and pose for interactibles, with the state. When they differ, they clear the prop's
 * spawned children and rebuild them from the matching level data. DebugInitializeBarState builds a
 * fresh state with everything at level 0, applies it and saves it.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Collections;

public class HubBarManager : MonoBehaviour
{
    [SerializeField] private HubBarScriptableObject _hubBarSo;
    [SerializeField] private Transform _staticPropsParent;
    [SerializeField] private Transform _interactiblePropsParent;

    /// <summary>
    /// Keyed by scene GameObject name; the two data dictionaries below are keyed by the data
    /// entry's name field.
    /// </summary>
    private Dictionary<string, HubBarStaticPropObj> _staticPropObjDict;
    private Dictionary<string, HubBarInteractiblePropObj> _interactiblePropObjDict;
    private Dictionary<string, BarStaticProp> _staticPropSoDataDict;
    private Dictionary<string, BarInteractibleProp> _interactiblePropSoDataDict;

    /// <summary>
    /// The values are structs, so reading one out of a dictionary gives a copy.
    /// </summary>
    struct HubBarStaticPropObj
    {
        public SpriteRenderer sr;
        public int currentLevel;

        public HubBarStaticPropObj(SpriteRenderer sr, int currentLevel)
        {
            this.sr = sr;
            this.currentLevel = currentLevel;
        }
    }

    struct HubBarInteractiblePropObj
    {
        public GameObject go;
        public int currentLevel;
        public int currentPose;

            public HubBarInteractiblePropObj(GameObject go, int currentLevel, int currentPose)
        {
            this.go = go;
            this.currentLevel = currentLevel;
            this.currentPose = currentPose;
        }
    }

    void Awake()
    {
        PopulateSoDataDicts();
        PopulateStaticPropObjDict();
        PopulateInteractiblePropObjDict();
    }

    private void PopulateSoDataDicts()
    {
        _staticPropSoDataDict = new StringBarStaticPropDict();
        // Dictionary Add throws when two data entries share a name.
        foreach (BarStaticProp staticPropData in _hubBarSo.staticProps)
        {
            _staticPropSoDataDict.Add(staticPropData.name, staticPropData);
        }

        _interactiblePropSoDataDict = new StringBarInteractiblePropDict();
        foreach (BarInteractibleProp interactiblePropData in _hubBarSo.interactibleProps)
        {
            _interactiblePropSoDataDict.Add(interactiblePropData.name, interactiblePropData);
        }
    }

    private void PopulateStaticPropObjDict()
    {
        _staticPropObjDict = new Dictionary<string, HubBarStaticPropObj>();

        // Static props sit two levels deep, as rows under the parent and props under each row,
        // while interactible props are direct children.
        for (int i = 0; i < _staticPropsParent.childCount; i++)
        {
            Transform row = _staticPropsParent.GetChild(i);

            // props per row
            for (int j = 0; j < row.childCount; j++)
            {
                Transform prop = row.GetChild(j);
                string propName = prop.name;
                SpriteRenderer propSr = prop.GetComponent<SpriteRenderer>();
                // -1 means no level has been applied yet, because saved levels start at 0.
                HubBarStaticPropObj propObj = new HubBarStaticPropObj(propSr, -1);
                // Two props with the same GameObject name make Add throw, even when they sit in
                // different rows.
                _staticPropObjDict.Add(propName, propObj);
            }
        }
    }

    private void PopulateInteractiblePropObjDict()
    {
        _interactiblePropObjDict = new Dictionary<string, HubBarInteractiblePropObj>();

        for (int j = 0; j < _interactiblePropsParent.childCount; j++)
        {
            Transform prop = _interactiblePropsParent.GetChild(j);
            string propName = prop.name;
            HubBarInteractiblePropObj propObj = new HubBarInteractiblePropObj(prop.gameObject, -1, -1);
            _interactiblePropObjDict.Add(propName, propObj);
        }
    }

    public void UpdateStaticPropsState(HubBarState barState)
    {
        foreach (string propKey in _staticPropObjDict.Keys)
        {
            HubBarStaticPropObj currentObj = _staticPropObjDict[propKey];
            int propState = -1;

            // A prop missing from the state keeps propState at -1; that equals the unapplied
            // sentinel, so apart from the error log nothing changes for it.
            if (barState.staticPropStates.ContainsKey(propKey))
            {
                propState = barState.staticPropStates[propKey];
            } else
            {
                WLog.LogError($"Error: barState is missing prop {propKey} which exists in the scene", WLog.LogLevel.fundamental);
            }

            if (currentObj.currentLevel != propState)
            {
                int numSpriteChildren = currentObj.sr.transform.childCount;
                BarStaticPropLevel levelData;

                if (numSpriteChildren > 0)
                {
                    // Destroy takes effect at the end of the frame, so childCount and the child
                    // indices stay valid while this loop runs.
                    for (int i = 0; i < numSpriteChildren; i++)
                    {
                        Destroy(currentObj.sr.transform.GetChild(i).gameObject);
                    }
                }

                // propState is used directly as an index, so it must lie within that prop's levels
                // list.
                levelData = _staticPropSoDataDict[propKey].levels[propState];

                // A level without a sprite hides the prop and adds no lights.
                if (levelData.sprite == null)
                {
                    currentObj.sr.gameObject.SetActive(false);
                } else
                {
                    currentObj.sr.gameObject.SetActive(true);
                    currentObj.sr.sprite = levelData.sprite;

                    if (levelData.lights != null)
                    {
                        foreach (BarPropLight barLightData in levelData.lights)
                        {
                            // Lights are spawned as children of the sprite, which is why a level
                            // change first destroys all existing children.
                            GameObject light = Instantiate(barLightData.lightPrefab, currentObj.sr.transform);
                            light.transform.localPosition = barLightData.localPosition;
                        }
                    }
                }
                currentObj.currentLevel = propState;
            }
        }
    }

    public void UpdateInteractiblePropsState(HubBarState barState)
    {
        foreach (string propKey in _interactiblePropObjDict.Keys)
        {
            HubBarInteractiblePropObj currentObj = _interactiblePropObjDict[propKey];
            int propLevel = -1;
            int propPose = -1;

            if (barState.interactiblePropStates.ContainsKey(propKey))
            {
                propLevel = barState.interactiblePropStates[propKey].level;
                propPose = barState.interactiblePropStates[propKey].pose;
            }
            else
            {
                WLog.LogError($"Error: barState is missing prop {propKey} which exists in the scene", WLog.LogLevel.fundamental);
            }

            // A change in either level or pose triggers a rebuild.
            if (currentObj.currentLevel != propLevel || currentObj.currentPose != propPose)
            {
                int numPropChildren = currentObj.go.transform.childCount;
                BarInteractiblePropLevelPose levelPoseData;
                
                if (numPropChildren > 0)
                {
                    // Only the first child is destroyed, so each interactible holds a single
                    // spawned prefab.
                    Destroy(currentObj.go.transform.GetChild(0).gameObject);
                }

                // The state's level indexes the prop's levels and its pose indexes that level's
                // poses; for example, level 1 and pose 0 takes levels[1].poses[0].
                levelPoseData = _interactiblePropSoDataDict[propKey].levels[propLevel].poses[propPose];
                // A pose with no prefab leaves the prop empty once the old child is destroyed.
                if (levelPoseData.prefab != null)
                {
                    GameObject instantiatedProp = Instantiate(levelPoseData.prefab, currentObj.go.transform);
                    instantiatedProp.transform.localPosition = levelPoseData.position;
                }

                currentObj.currentLevel = propLevel;
                currentObj.currentPose = propPose;
            }
        }
    }

    // Temporary function to create a bar state for the player
    public void DebugInitializeBarState(GameState gameState)
    {
        // Replaces any existing bar state with one that lists every scene prop at level 0 and, for
        // interactibles, pose 0.
        gameState.hubState.barState = new HubBarState();

        foreach (string propKey in _staticPropObjDict.Keys)
        {
            gameState.hubState.barState.staticPropStates.Add(propKey, 0);
        }

        foreach (string propKey in _interactiblePropObjDict.Keys)
        {
            gameState.hubState.barState.interactiblePropStates.Add(propKey, new HubBarState.InteractibleState(0, 0));
        }

        // Applying right away makes the scene match the new state before it is saved.
        UpdateStaticPropsState(gameState.hubState.barState);
        UpdateInteractiblePropsState(gameState.hubState.barState);

        gameState.SaveHubData(false);
    }
}
