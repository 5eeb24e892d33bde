/*
 * Editor tool that keeps the hub bar ScriptableObject's lists in step with the scene and the area
 * map. The prop update methods add a data entry for each scene prop that has none. They also
 * append an error tag to entries whose name matches no prop, then sort the list by name.
 * UpdateStaticPropSprites gives each static prop with no levels three levels, seeding level 0 from
 * its current sprite. UpdateEnvAssets does the same kind of syncing for environment assets, using
 * area IDs from the current map.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class HubBarSoSetter : MonoBehaviour
{
    [SerializeField] private HubBarScriptableObject _hubBarSo;
    [SerializeField] private PatientsScriptableObject _patientsScriptableObject;
    [SerializeField] private Transform _staticPropsParent;
    [SerializeField] private Transform _interactiblePropsParent;
    [SerializeField] private Transform _patientSilhouetteParent;

    public void UpdateStaticProps()
    {
        List<string> staticPropNamesInScene = new List<string>();

        // This walks the same row-then-prop layout that HubBarManager reads, so the names
        // collected here are the keys it looks up at runtime.
        for (int i = 0; i < _staticPropsParent.childCount; i++)
        {
            Transform row = _staticPropsParent.GetChild(i);

            // props per row
            for (int j = 0; j < row.childCount; j++)
            {
                Transform prop = row.GetChild(j);
                string propName = prop.name;
                // List.Find is a linear search, so each prop scan costs the size of the list;
                // newly added entries start with the default values of BarStaticProp.
                if (_hubBarSo.staticProps.Find(x => x.name == propName) == null)
                {
                    BarStaticProp newProp = new BarStaticProp();
                    newProp.name = propName;
                    _hubBarSo.staticProps.Add(newProp);
                }

                staticPropNamesInScene.Add(propName);
            }
        }

        foreach (BarStaticProp staticProp in _hubBarSo.staticProps)
        {
            if (!staticPropNamesInScene.Contains(staticProp.name))
            {
                // Each run appends the tag again to an entry that is still unmatched; "Lamp"
                // becomes "Lamp (ERROR, CANT FIND OBJ)", and a second run adds another tag.
                staticProp.name = $"{staticProp.name} (ERROR, CANT FIND OBJ)";
            }
        }

        // Sorting by name keeps the list order stable however the scene children are ordered.
        _hubBarSo.staticProps.Sort((x, y) => string.Compare(x.name, y.name));
    }

    public void UpdateInteractibleProps()
    {
        List<string> interactiblePropNamesInScene = new List<string>();

        for (int j = 0; j < _interactiblePropsParent.childCount; j++)
        {
            Transform prop = _interactiblePropsParent.GetChild(j);
            string propName = prop.name;
            // Matching is by exact GameObject name, so renaming a scene object creates a new entry
            // and tags the old one.
            if (_hubBarSo.interactibleProps.Find(x => x.name == propName) == null)
            {
                BarInteractibleProp newProp = new BarInteractibleProp();
                newProp.name = propName;
                _hubBarSo.interactibleProps.Add(newProp);
            }

            interactiblePropNamesInScene.Add(propName);
        }

        foreach (BarInteractibleProp interactibleProp in _hubBarSo.interactibleProps)
        {
            if (!interactiblePropNamesInScene.Contains(interactibleProp.name))
            {
                interactibleProp.name = $"{interactibleProp.name} (ERROR, CANT FIND OBJ)";
            }
        }

        _hubBarSo.interactibleProps.Sort((x, y) => string.Compare(x.name, y.name));
    }

    public void UpdateStaticPropSprites()
    {
        for (int i = 0; i < _staticPropsParent.childCount; i++)
        {
            Transform row = _staticPropsParent.GetChild(i);

            // props per row
            for (int j = 0; j < row.childCount; j++)
            {
                Transform prop = row.GetChild(j);
                string propName = prop.name;
                BarStaticProp staticProp = _hubBarSo.staticProps.Find(x => x.name == propName);
                if (staticProp != null)
                {
                    // Only entries with no levels are filled, so levels already edited by hand are
                    // kept.
                    if (staticProp.levels == null || staticProp.levels.Count == 0)
                    {
                        staticProp.levels = new List<BarStaticPropLevel>();
                        BarStaticPropLevel level0 = new BarStaticPropLevel();
                        // Level 0 takes the sprite the prop shows now, and the two levels added
                        // after it start empty, giving three levels in all.
                        level0.sprite = prop.GetComponent<SpriteRenderer>().sprite;
                        staticProp.levels.Add(level0);
                        staticProp.levels.Add(new BarStaticPropLevel());
                        staticProp.levels.Add(new BarStaticPropLevel());
                    }
                }
            }
        }
    }

    public void UpdateEnvAssets()
    {
        // A GameDataSaveManager is added for a short time so its file loader can be used here, and
        // it is removed at the end.
        GameDataSaveManager dataManager = this.gameObject.AddComponent<GameDataSaveManager>();
        Database<AreaMap> areaDatabase = dataManager.GetDataFromFile<AreaMap>();
        AreaMapImporter mapImporter = FindObjectOfType<AreaMapImporter>();
        // The map to sync against is the one chosen by the AreaMapImporter found in the scene.
        AreaMap currentMap = areaDatabase.GetData(mapImporter.mapId);

        foreach (string areaId in currentMap.Areas.Keys)
        {
            if (_hubBarSo.barEnvAssets.Find(x => x.envId == areaId) == null)
            {
                BarEnvAsset newAsset = new BarEnvAsset();
                Area area = currentMap.Areas[areaId];

                newAsset.envId = areaId;
                // The display name joins the area's name and subname, for example "Harbor, North
                // Dock".
                newAsset.envName = $"{area.Name}, {area.Subname}";

                _hubBarSo.barEnvAssets.Add(newAsset);
            }
        }

        foreach (BarEnvAsset barEnvAsset in _hubBarSo.barEnvAssets)
        {
            if (!currentMap.Areas.ContainsKey(barEnvAsset.envId))
            {
                // Unlike the prop tags, this overwrites the name, so running it again does not
                // pile up text.
                barEnvAsset.envName = "ERROR, NON-EXISTANT AREA ID";
            }
        }

        // DestroyImmediate is used because Destroy is not permitted outside play mode.
        DestroyImmediate(dataManager);
    }
}
