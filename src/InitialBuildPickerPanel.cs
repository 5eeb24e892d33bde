/*
 * Shows the starting builds loaded from a data file as menu entries, lets the player pick one, and
 * writes the chosen build into the game state. Initialize must run before Display. Initialize
 * hides the menu and stops early if a build was already chosen; otherwise it creates the shared
 * tooltip widget, loads the builds and creates one prefab entry per build. Display either picks
 * the only build at once, or hard-locks input and shows the panel. ChooseBuild, reached from that
 * auto-pick or from an entry's button, adds and equips the skills, marks their synapses, saves,
 * releases the lock, hides the panel and runs the stored callback.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Mitevel.Patterns;

public class InitialBuildPickerPanel : MonoBehaviour
{
    [SerializeField] private GameObject _buildPrefab;
    [SerializeField] private GameObject _menuObject;
    [SerializeField] RectTransform _tooltipRt;
    [SerializeField] RectTransform _panelRt;

    OnScreenEventManager _onScreenEventManager;
    SkillItemTooltipWidget _skillTooltipWidget;
    GameState _gameState;

    List<InitialBuildMenuElement> _initialBuildMenuElements;
    InitialBuild[] _initialBuilds;
    Action _callback;
    /// <summary>
    /// -1 means no input lock is held; Display stores the id it gets, and ChooseBuild releases it
    /// and resets it to -1.
    /// </summary>
    int _lockId = -1;

    /// <summary>
    /// Binds one instantiated prefab to one build; the prefab must have children named "Name",
    /// "Desc", "Skills" and "Choose button", or Find returns null.
    /// </summary>
    public class InitialBuildMenuElement
    {
        public TextMeshProUGUI name, desc;
        public List<GenericItemDraggable> skillDraggables;
        public Button chooseButton;

        InitialBuild _build;
        public InitialBuildMenuElement(RectTransform rt, InitialBuild build, SkillItemTooltipWidget tooltipWidget, GameDataDatabase gameDataDatabase, Action<InitialBuild> chooseAction, 
            IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager)
        {
            _build = build;

            name = rt.Find("Name").GetComponent<TextMeshProUGUI>();
            name.text = build.name;

            desc = rt.Find("Desc").GetComponent<TextMeshProUGUI>();
            desc.text = build.description;

            skillDraggables = new List<GenericItemDraggable>();
            Transform skillsTransform = rt.Find("Skills");
            for (int i = 0; i < skillsTransform.childCount; i++)
            {
                GameObject skillGo = skillsTransform.GetChild(i).gameObject;
                GenericItemDraggable skillDraggable = skillGo.GetComponent<GenericItemDraggable>();

                // Slots past the build's skill count are hidden, e.g. 4 slots and 2 skills fill
                // slots 0 and 1 and deactivate 2 and 3; skills beyond the slot count get no slot.
                if (i < build.skills.Count)
                {
                    skillDraggable.InitializeObject(skillGo, null, tooltipWidget,
                        null, null, null, null, iconsSo, uiGraphicsSo, audioManager, null, null);

                    skillDraggable.AssignNewObject(new GenericItem(build.skills[i].StoredData, gameDataDatabase, 1));
                }
                else
                {
                    skillGo.SetActive(false);
                }
            }

            chooseButton = rt.Find("Choose button").GetComponent<Button>();
            // The lambda reads this element's _build, so each button passes its own build to
            // chooseAction.
            chooseButton.onClick.AddListener(() =>
            {
                chooseAction(_build);
            });
        }
    }

    public void Initialize(OnScreenEventManager onScreenEventManager, GameState gameState, GameDataSaveManager gameDataSaveManager, 
        GameDataDatabase gameDataDatabase, AffixInterpreter affixInterpreter, DescriptionParser descriptionParser, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo,
        AudioManager audioManager)
    {
        _menuObject.SetActive(false);

        _gameState = gameState;
        // When the saved progression says a build was already chosen, setup stops here with the
        // menu hidden and no builds loaded or instantiated.
        if (_gameState.isInitialized && _gameState.progressionState.hasChosenBuild)
            return;

        _onScreenEventManager = onScreenEventManager;

        _skillTooltipWidget = new SkillItemTooltipWidget(_tooltipRt, descriptionParser, gameDataDatabase);

        Database<InitialBuild> builds = gameDataSaveManager.GetDataFromFile<InitialBuild>();
        _initialBuilds = builds.GetValues();

        InstantiateBuilds(_initialBuilds, gameDataDatabase, affixInterpreter, iconsSo, uiGraphicsSo, audioManager);
    }

    public void Display(Action callback)
    {
        // With exactly one build the menu is skipped. The callback is stored first so ChooseBuild
        // can invoke it, and no lock is taken, so _lockId stays -1.
        if (_initialBuilds.Length == 1)
        {
            _callback = callback;

            ChooseBuild(_initialBuilds[0]);

            return;
        }

        // The lock is taken before the menu is shown; ChooseBuild releases it with the returned
        // id.
        _lockId = Singleton<GameFlowManager>.Instance.SetLockLevel(InputLockLevel.HARD_LOCKED);
        _menuObject.SetActive(true);
        _panelRt.gameObject.SetActive(true);

        _callback = callback;
    }

    void InstantiateBuilds(InitialBuild[] initialBuilds, GameDataDatabase gameDataDatabase, AffixInterpreter affixInterpreter, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo,
        AudioManager audioManager)
    {
        _initialBuildMenuElements = new List<InitialBuildMenuElement>();

        int buildsCount = initialBuilds.Length;
        for (int i = 0; i < buildsCount; i++)
        {
            // Each skill is restored against the database before the menu element reads its
            // StoredData.
            foreach (Mitevel.Transposition.SkillItem skill in initialBuilds[i].skills)
                skill.RestoreSavedData(gameDataDatabase, affixInterpreter);

            RectTransform menuElementTransform = Instantiate(_buildPrefab, transform).GetComponent<RectTransform>();
            menuElementTransform.SetAsLastSibling();
            // Entries are laid out in a row 450 units apart: build 0 at x -450, build 1 at 0,
            // build 2 at 450, all at y -91.
            menuElementTransform.anchoredPosition = new Vector2(-450 + 450 * i, -91);

            InitialBuildMenuElement initialBuildMenuElement = new InitialBuildMenuElement(menuElementTransform, initialBuilds[i], _skillTooltipWidget,
                gameDataDatabase, ChooseBuild, iconsSo, uiGraphicsSo, audioManager);

            _initialBuildMenuElements.Add(initialBuildMenuElement);
        }
    }

    void ChooseBuild(InitialBuild build)
    {
        // Skill i goes to equip slot i+1, so the first skill lands in slot 1.
        int nbOfSkills = build.skills.Count;
        for(int i = 0; i < nbOfSkills; i++)
        {
            _gameState.characterState.skillInventory.AddItem(build.skills[i]);
            _gameState.characterState.skillInventory.EquipItem(i+1, build.skills[i]);
            // The skill's synapses are used and linked to it, as the save validator links them.
            foreach (string id in build.skills[i].composingSynapseItemIds)
            {
                // The dictionary indexer throws if a listed synapse id is not in the synapse
                // inventory.
                SynapseItem synapse = _gameState.characterState.synapseInventory.ItemsPerItemId[id];
                synapse.SetIsUsed(true);
                synapse.SetComposingSkillId(build.skills[i].ItemId);
                synapse.SetComposingSkillName(build.skills[i].StoredData.name);
            }
        }

        // The flag is set before the progression save, so Initialize returns early on a later run.
        _gameState.progressionState.hasChosenBuild = true;
        _gameState.SaveProgressionData(false);
        _gameState.SaveCharacterData(false);

        // Only the menu path took a lock; the single-build path skips this release.
        if(_lockId != -1)
        {
            Singleton<GameFlowManager>.Instance.ReleaseLockLevel(_lockId);
            _lockId = -1;
        }

        _menuObject.SetActive(false);
        _panelRt.gameObject.SetActive(false);

        // The callback runs last, after saving and hiding the panel; a null callback is skipped.
        _callback?.Invoke();
    }
}
