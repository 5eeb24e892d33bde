/*
 * Debug entry points that build patients by hand and pass them to PatientsMenu, either
 * regenerating the roster or launching a transposition on a chosen premade map or on a random map
 * of a given biome, tier and size. Awake finds the scene's PatientsMenu, GameState and
 * GameDataDatabase. The launch methods take the first quality entry from the serialized
 * procedural-generation asset and the unlocked factions from GameState. They fill a
 * MapInformationData and a Patient, then call DebugCustomTranspose. Only GenerateUniquePatient
 * checks whether the menu was found.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition.MapEditor;

public class DebugGeneratePatient : MonoBehaviour
{
    [SerializeField] private ProceduralGenerationScriptableObject _procGenSo;

    PatientsMenu _patientsMenu;
    GameState _gameState;
    GameDataDatabase _gameDataDb;

    /// <summary>
    /// FindObjectOfType yields null when no such object is in the scene, and the regenerate and
    /// launch methods use these fields without a null check, so all three must exist before they
    /// are called.
    /// </summary>
    private void Awake()
    {
        _patientsMenu = FindObjectOfType<PatientsMenu>();
        _gameState = FindObjectOfType<GameState>();
        _gameDataDb = FindObjectOfType<GameDataDatabase>();
    }

    /// <summary>
    /// Returns without doing anything when no PatientsMenu was found in Awake; otherwise the id is
    /// passed through unchanged.
    /// </summary>
    public void GenerateUniquePatient( string id )
    {
        if( _patientsMenu == null )
        {
            return;
        }

        _patientsMenu.DebugGenerateUniquePatient(id);
    }

    public void RegeneratePatients()
    {
        _patientsMenu.DebugGenerateNewPatientsAndSave();
    }

    public void LaunchCustomTransposition( string mapId )
    {
        // Create a custom patient
        PatientEditorial editorial = new PatientEditorial();
        // Of this editorial only its story reaches the Patient below, which sets isMale and isOld
        // to true itself.
        editorial.isMale = Random.value < 0.5f;
        editorial.isOld = Random.value < 0.5f;
        editorial.name = "Custom patient";
        editorial.trivia = "";
        editorial.story = new PatientStory(new string[0], "", "", "", false);

        // Index 0 supplies the room-quality factor and power multiplier, so the quality list must
        // hold at least one entry.
        PatientQualityGameplayValues qualityValues = _procGenSo.patientQualityGameplay[0];

        // Get map query id
        MindMapData mapData = _gameDataDb.GetMindMapData(mapId);

        // Create information from the map data
        MapInformationData information = new MapInformationData();
        // The map's single difficulty value fills the average, hidden and reward scores alike,
        // e.g. a difficulty of 4 gives 4, 4 and 4.
        information.averageDifficultyScore = mapData.difficulty;
        information.hiddenDifficultyScore = mapData.difficulty;
        information.biome = mapData.biome;
        // Faction compatibility is whatever the current progression state has unlocked.
        information.factionCompatibility = _gameState.progressionState.unlockedFactions;
        information.averageRewardScore = mapData.difficulty;
        information.mapSize = MapLayoutDataOld.MapSize.SMALL;
        information.roomQualityProbabilityFactor = qualityValues.roomQualityProbabilityFactor;
        information.powerLevelMultiplier = qualityValues.powerLevelMultiplier;
        information.mapReward = new Reward();
        information.mapName = mapData.Id;

        // Create a custom patient
        Patient editorialPatient = new Patient(
            "Custom patient",
            "",
            "",
            "",
            isMale: true,
            isOld: true,
            Quality.NORMAL,
            new PatientGraphics(0, 0, new SerializableColor(1, 1, 1, 1), PatientGraphics.eType.youngMan, 0),
            editorial.story,
            information,
            new Dictionary<string, Tier>(),
            0,
            ""
            );

        // Only this overload sets the premade map override, tying the patient to mapId; the biome
        // and tier overload leaves it unset.
        editorialPatient.PremadeMapIdOverride = mapId;

        _patientsMenu.DebugCustomTranspose(editorialPatient);
    }

    /// <summary>
    /// Builds the same patient as the map-id overload, but draws the difficulty at random for the
    /// tier, takes the map size from the caller and names the map after the biome.
    /// </summary>
    public void LaunchCustomTransposition(Biome biome, Tier tier, MapLayoutDataOld.MapSize length )
    {
        // Create a custom patient
        PatientEditorial editorial = new PatientEditorial();
        editorial.isMale = Random.value < 0.5f;
        editorial.isOld = Random.value < 0.5f;
        editorial.name = "Custom patient";
        editorial.trivia = "";
        editorial.story = new PatientStory(new string[0], "", "", "", false);

        PatientQualityGameplayValues qualityValues = _procGenSo.patientQualityGameplay[0];

        // Create information
        MapInformationData information = new MapInformationData();
        // One random roll per call; hidden and reward scores copy it afterwards, so all three
        // scores always match.
        information.averageDifficultyScore = _procGenSo.GetRandomTierDifficulty(tier);
        information.hiddenDifficultyScore = information.averageDifficultyScore;
        information.biome = biome;
        information.factionCompatibility = _gameState.progressionState.unlockedFactions;
        information.averageRewardScore = information.averageDifficultyScore;
        information.mapSize = length;
        information.roomQualityProbabilityFactor = qualityValues.roomQualityProbabilityFactor;
        information.powerLevelMultiplier = qualityValues.powerLevelMultiplier;
        information.mapReward = new Reward();
        // The map name is the localized biome label, not a map id.
        information.mapName = DescriptionParser.GetLocalizedBiomeLabel(biome);


        // Create a custom patient
        Patient editorialPatient = new Patient(
            "Custom patient",
            "",
            "",
            "",
            isMale: true,
            isOld: true,
            Quality.NORMAL,
            new PatientGraphics(0, 0, new SerializableColor(1, 1, 1, 1), PatientGraphics.eType.youngMan, 0),
            editorial.story,
            information,
            new Dictionary<string, Tier>(),
            0,
            ""
            );

        _patientsMenu.DebugCustomTranspose(editorialPatient);
    }
}
