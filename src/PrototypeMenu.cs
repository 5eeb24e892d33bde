/*
 * Builds a menu from toggle grids: one lists saved maps plus three procedural difficulties,
 * another lists actor builds plus a custom option, and a separate skill selection menu tracks
 * chosen skills. Initialize must run first, since it stores the database and save manager, locates
 * the map generation manager and skill menu in the scene, and fills both grids. Toggle handlers
 * record the selection and show its description. Pressing play checks map, build and skill count
 * before setting the player entity, overriding its skills and handing the chosen map id to map
 * generation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Coroutines;
using Mitevel.Debugging;
using Mitevel.Patterns;
using Mitevel.Transposition;
using Mitevel.Transposition.MapEditor;
using Action = System.Action;

public class PrototypeMenu : MonoBehaviour
{
    public const string PROCEDURAL = "Procedural";
    public const string PROCEDURAL_EASY = "Procedural - Easy";
    public const string PROCEDURAL_MEDIUM = "Procedural - Medium";
    public const string PROCEDURAL_HARD = "Procedural - Hard";
    private const string CUSTOM = "Custom";
    private const string CUSTOM_ENTITY_ID = "Player custom";
    private GameDataDatabase database;
    private GameDataSaveManager saveManager;
    private MapGenerationManager mapGenerationManager;
    private DebugSkillSelectionMenu skillSelectionMenu;

    [SerializeField] private GameObject menuObject;

    [SerializeField] private ToggleGroup mapToggleGroup;
    [SerializeField] private Text mapDesc;
    [SerializeField] private GameObject mapToggleTemplate;
    /// <summary>
    /// Keyed by the same strings shown as toggle labels, which also serve as map ids.
    /// </summary>
    private Dictionary<string, Toggle> mapToggles;
    private Database<MindMapData> mapDatabase;
    private string selectedMap;

    [SerializeField] private ToggleGroup buildToggleGroup;
    [SerializeField] private Text buildDesc;
    [SerializeField] private GameObject buildToggleTemplate;
    private Dictionary<string, Toggle> buildToggles;
    private string selectedBuild;

    /// <summary>
    /// Seconds an error message stays visible after a failed play attempt.
    /// </summary>
    private const float ERROR_DURATION = 3f;

    /// <summary>
    /// Handle to the running play routine, so a new press can stop the previous one.
    /// </summary>
    private IEnumerator playButtonRoutine;
    [SerializeField] private Text playButtonError;
    private bool isMapSelected;
    private bool isBuildSelected;
    /// <summary>
    /// Skill count accepted by the play check: 1 through 11 inclusive.
    /// </summary>
    private bool IsBuildComplete => 
        skillSelectionMenu.SelectedSkillNumber >= 1 && skillSelectionMenu.SelectedSkillNumber <= 11;

	private Action validationCallback;

    public void Initialize(GameDataDatabase database, GameDataSaveManager saveManager, DescriptionParser parser, Action validationCallback)
    {
        this.database = database;
        this.saveManager = saveManager;
        this.validationCallback = validationCallback;
        mapGenerationManager = FindObjectOfType<MapGenerationManager>();
        skillSelectionMenu = FindObjectOfType<DebugSkillSelectionMenu>();
        // ToggleCallback is handed over so each skill toggle change refreshes the error text.
        skillSelectionMenu.Initialize(database, parser, ToggleCallback);

        InitializeMaps();
        InitializeBuilds();

        menuObject.SetActive(true);
    }

    private void InitializeMaps()
    {
        mapDatabase = saveManager.GetDataFromFile<MindMapData>();

        mapToggles = new Dictionary<string, Toggle>();
        List<string> mapIds = new List<string>();

        foreach (MindMapData mapData in mapDatabase.GetValues())
        {
            if (mapData.doesShowInPrototypeMenu)
            {
                // Ids containing the case-sensitive text DEBUG are listed only when debug data is
                // included.
                if (!mapData.Id.Contains("DEBUG") || DebugParameters.Instance.IncludeDebugData)
                {
                    mapIds.Add(mapData.Id);
                }
            }
        }

        // Procedural entries go after saved maps, so they fill the last grid cells; OnMapToggle
        // recognises them by the PROCEDURAL substring.
        mapIds.Add(PROCEDURAL_EASY);
        mapIds.Add(PROCEDURAL_MEDIUM);
        mapIds.Add(PROCEDURAL_HARD);
        // Toggles come back in the order of mapIds, so index i pairs each id with its toggle; two
        // maps with the same Id would make Dictionary.Add throw.
        List<Toggle> toggles = InstantiateToggles(mapIds, mapToggleTemplate, mapToggleGroup.transform,
            new Vector2(-164.8f, 228.8f), 75, 75, 5, 1f, mapToggleGroup);

        for (int i = 0; i < toggles.Count; i++)
        {
            mapToggles.Add(mapIds[i], toggles[i]);
            toggles[i].onValueChanged.AddListener(OnMapToggle);
        }
    }

    public void OnMapToggle(bool state)
    {
        // onValueChanged also fires for the toggle switched off, so only the on event is handled;
        // the listener gets just the bool, so the on toggle is found by scanning.
        if (state)
        {
            isMapSelected = true;

            foreach (string toggleId in mapToggles.Keys)
            {
                if (mapToggles[toggleId].isOn)
                {
                    selectedMap = toggleId;

                    // All three procedural ids contain PROCEDURAL; any other id is looked up in
                    // mapDatabase for its description.
                    if (selectedMap.Contains(PROCEDURAL))
                    {
                        mapDesc.text = "A procedurally generated map of the corresponding difficulty";
                    }
                    else
                    {
                        mapDesc.text = mapDatabase.GetData(selectedMap).mapDescription;
                    }

                    break;
                }
            }
        }
    }
    
    private void InitializeBuilds()
    {
        TranspositionActor[] actors = database.GetActors();

        buildToggles = new Dictionary<string, Toggle>();
        List<string> actorIds = new List<string>();

        foreach (TranspositionActor actor in actors)
        {
            if (actor.DoesShowInPrototypeMenu)
            {
                // Actor ids are filtered on the text Debug in this casing, unlike the DEBUG check
                // for maps.
                if (!actor.Id.Contains("Debug") || DebugParameters.Instance.IncludeDebugData)
                {
                    actorIds.Add(actor.Id);
                }
            }
        }

        // The custom option is appended last and, like the maps, identified by its label.
        actorIds.Add(CUSTOM);
        List<Toggle> toggles = InstantiateToggles(actorIds, buildToggleTemplate, buildToggleGroup.transform,
            new Vector2(-385.8f, 0), 75, 75, 10, 0.9f, buildToggleGroup);

        for (int i = 0; i < toggles.Count; i++)
        {
            buildToggles.Add(actorIds[i], toggles[i]);
            toggles[i].onValueChanged.AddListener(OnBuildToggle);
        }
    }

    public void OnBuildToggle(bool state)
    {
        if (state)
        {
            isBuildSelected = true;

            foreach (string toggleId in buildToggles.Keys)
            {
                if (buildToggles[toggleId].isOn)
                {
                    selectedBuild = toggleId;

                    if (toggleId == CUSTOM)
                    {
                        buildDesc.text = "Choose between " +
                            "1" + " and " +
                            "11" + 
                            " skills to craft a custom build";
                        skillSelectionMenu.AdjustTogglesToBuild(null);
                    }
                    else
                    {
                        // Any other id is an actor id, so the description and preset skills come
                        // from the actor stored under it.
                        TranspositionActor actor = database.GetActorInstance(toggleId);
                        buildDesc.text = actor.Description;
                        skillSelectionMenu.AdjustTogglesToBuild(actor.GetSkills());
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Runs on every skill toggle change: 9 selected shows the upper-limit message, 0 the
    /// lower-limit one, and 1 to 8 hides the error.
    /// </summary>
    private void ToggleCallback(bool state)
    {
        if (skillSelectionMenu.SelectedSkillNumber > 8)
        {
            playButtonError.text = "You cannot equip more than 8 skills";
            playButtonError.gameObject.SetActive(true);
        }
        else if (skillSelectionMenu.SelectedSkillNumber < 1)
        {
            playButtonError.text = "You cannot equip less than 1 skill";
            playButtonError.gameObject.SetActive(true);
        }
        else
        {
            playButtonError.gameObject.SetActive(false);
        }
    }

    public void OnPressingPlay()
    {
        // An earlier routine still waiting on its timer could hide a newer message early, so it is
        // passed to BreakCoroutine first.
        if (playButtonRoutine != null)
            CoroutineManager.Instance.BreakCoroutine(playButtonRoutine);
        playButtonRoutine = CoroutineManager.Instance.CallCoroutine(OnPressingPlayRoutine());
    }

	private IEnumerator OnPressingPlayRoutine()
    {
        // Checks run in order map, build, skill count; only the first failure shows its message,
        // for ERROR_DURATION seconds.
        if (!isMapSelected)
        {
            playButtonError.text = "You must select a map first";

            playButtonError.gameObject.SetActive(true);
            yield return new WaitForSeconds(ERROR_DURATION);
            playButtonError.gameObject.SetActive(false);
        }
        else if (!isBuildSelected)
        {
            playButtonError.text = "You must select a build first";

            playButtonError.gameObject.SetActive(true);
            yield return new WaitForSeconds(ERROR_DURATION);
            playButtonError.gameObject.SetActive(false);
        }
        else if (!IsBuildComplete)
        {
            playButtonError.text = "You have selected too many or too few skills for your custom build";

            playButtonError.gameObject.SetActive(true);
            yield return new WaitForSeconds(ERROR_DURATION);
            playButtonError.gameObject.SetActive(false);
        }
        else
        {
            // The custom option loads the actor stored under CUSTOM_ENTITY_ID rather than the
            // toggle label.
            if (selectedBuild == CUSTOM)
                PlayerEntityAccessor.Instance.SetPlayerEntity(database.GetActorInstance(CUSTOM_ENTITY_ID));
            else
                PlayerEntityAccessor.Instance.SetPlayerEntity(database.GetActorInstance(selectedBuild));

            // Every build, custom or preset, has its skills replaced by those whose toggles are
            // on, each given a random icon.
            List<Skill> skillsOverride = new List<Skill>();

            foreach (string toggleId in skillSelectionMenu.toggles.Keys)
            {
                if (skillSelectionMenu.toggles[toggleId].isOn)
                {
                    Skill skill = database.GetSkillInstance(toggleId);
                    skill.Icon = IconsSoSingleton.Instance.GetRandomSkillIcon();
                    skillsOverride.Add(skill);
                }
            }

            PlayerEntityAccessor.Instance.GetPlayerEntity().OverrideSkills(skillsOverride);

            // The map id passed on is the toggle label, procedural labels included.
            mapGenerationManager.mapToInstantiate = selectedMap;
            menuObject.SetActive(false);
            // Runs last, after the menu hides; Initialize must have supplied it.
            validationCallback.Invoke();
        }
    }

    /// <summary>
    /// Lays toggles out row by row from zeroPos, column i % togglesPerLines and row i /
    /// togglesPerLines going down. With 5 per line and offsets of 75, the seventh toggle (i = 6)
    /// has -6 / 5 = -1, landing at zeroPos + (75, -75).
    /// </summary>
    private List<Toggle> InstantiateToggles(
        List<string> names, 
        GameObject toggleTemplate, 
        Transform parentTransform, 
        Vector2 zeroPos, 
        int xOffset, 
        int yOffset, 
        int togglesPerLines, 
        float scaleMultiplier,
        ToggleGroup toggleGroup = null)
    {
        int i = 0;
        List<Toggle> newToggles = new List<Toggle>();

        foreach (string name in names)
        {
            Vector2 pos = zeroPos + new Vector2(
                (i % togglesPerLines) * xOffset,
                (-i / togglesPerLines) * yOffset
            );

            // Passing false keeps the template's local values, so the scale multiplier and
            // anchored position apply in the parent's space.
            RectTransform t = Instantiate(toggleTemplate, parentTransform, false).GetComponent<RectTransform>();
            t.localScale *= scaleMultiplier;
            t.anchoredPosition = pos;

            Toggle toggle = t.GetComponent<Toggle>();
            // Each template needs a child named Label with a TextMeshProUGUI; without it Find
            // returns null and this line throws.
            t.Find("Label").GetComponent<TextMeshProUGUI>().text = name;
            newToggles.Add(toggle);

            if (toggleGroup != null)
            {
                toggle.group = toggleGroup;
            }

            i++;
        }

        return newToggles;
    }

    #region TMP

    void Update()
    {
        
    }

    #endregion
}
