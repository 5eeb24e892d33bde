/*
 * Loads the game's real data files through its own components and checks them in two ways: every
 * database table must fill, and a new game's initial save state must pass the save-state validator
 * untouched. Each test instance gets a fresh temporary data directory and an empty EngineLoop, and
 * both are torn down in Dispose. Both tests go through LoadDatabases, which wakes the data
 * components in the order the persistent game manager wakes them.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

// The game's data files (src/Assets/Resources), read by the game's own loaders.
public class DataTests : IDisposable
{
	private readonly string _dataPath;

	/// <summary>
	/// A GUID-named directory gives each test instance its own folder, and GAME_DATA_PATH is
	/// pointed at it before any loader runs.
	/// </summary>
	public DataTests()
	{
		EngineLoop.Clear();
		_dataPath = Path.Combine(Path.GetTempPath(), "game-data-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(_dataPath);
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", _dataPath);
	}

	public void Dispose()
	{
		// Clearing the loop first drops the objects the test made before their data folder is
		// deleted recursively.
		EngineLoop.Clear();
		Directory.Delete(_dataPath, true);
	}

	// The persistent game manager's data components, woken as scene 0 wakes them. GameDataDatabase's
	// Awake fills every table in turn, and one file that fails stops the rest.
	private static GameDataDatabase LoadDatabases()
	{
		GameObject manager = new GameObject("Game manager (DDOL)");
		// Both components are added while the object is inactive, so neither wakes until
		// SetActive(true); by then the save manager is already on the object when the database's
		// Awake fills its tables.
		manager.SetActive(false);
		manager.AddComponent<GameDataSaveManager>();
		GameDataDatabase database = manager.AddComponent<GameDataDatabase>();
		manager.SetActive(true);
		return database;
	}

	[Fact]
	public void GameDataDatabaseLoadsEveryDatabase()
	{
		GameDataDatabase database = LoadDatabases();

		// The glossary is the last table filled.
		Assert.NotEmpty(database.GetAllGlossaryData());
		Assert.NotEmpty(database.GetActors());
		Assert.NotEmpty(database.GetRooms());
		// A patient instance must exist under the generator's first-patient id, not just a
		// non-empty patient table.
		Assert.NotNull(database.GetPatientInstance(PatientGenerator.FIRST_PATIENT_ID));
		GameDataSaveManager saveManager = database.GetComponent<GameDataSaveManager>();
		// The save manager sits beside the database on the same object, so GetComponent finds the
		// one LoadDatabases added.
		Assert.NotNull(saveManager.GetDataFromFile<SerializableProgressionTree>().GetData("Master"));
		Assert.NotEmpty(saveManager.GetDataFromFile<InitialBuild>().GetValues());
	}

	[Fact]
	public void ANewGamesInitialStatePassesTheSaveStateValidatorUnchanged()
	{
		GameDataDatabase database = LoadDatabases();
		SaveStateValidator validator = database.gameObject.AddComponent<SaveStateValidator>();
		JsonSerializer json = new JsonSerializer();
		string[] initialFiles = { "Initial/Initial_character_state.json", "Initial/Initial_hub_state.json", "Initial/Initial_progression_state.json" };
		// The initial state files are copied into the persistent data path first, because the
		// deserialize calls below read them from there.
		json.CopyFileToPersistentDataPath(initialFiles);
		CharacterState character = json.DeserializeFromJson<CharacterState>(initialFiles[0]);
		HubState hub = json.DeserializeFromJson<HubState>(initialFiles[1]);
		ProgressionState progression = json.DeserializeFromJson<ProgressionState>(initialFiles[2]);
		// As GameState does for a new game, before anything reads it.
		character.UpdateCharacterEntityData(database.iconsSo);
		character.saveId = "20240101000000";
		// The one version read here is passed as both version arguments of
		// ValidateProgressionState below.
		MitevelVersion version = json.DeserializeFromJson<MitevelVersion>("Version.json", false);
		// The three states are snapshotted as JSON before validation, so the final assert catches
		// any field the validator rewrites, even one that no flag reports.
		string before = JsonConvert.SerializeObject(new object[] { character, hub, progression });

		SaveStateValidatorResultInfo result = validator.ValidateSaveState(character, hub);
		validator.ValidateProgressionState(progression, character, hub, version, version);

		Assert.False(result.ReforgeSkills);
		Assert.False(result.RegeneratePatientsName);
		Assert.False(result.ItemPersistenceResult.HasChangedState());
		Assert.False(result.AffixPersistenceResult.SkillReforgeRequired);
		// Equal JSON before and after means the validator left a fresh game's states exactly as
		// loaded.
		Assert.Equal(before, JsonConvert.SerializeObject(new object[] { character, hub, progression }));
	}
}
