/*
 * Builds patients for the hub in one of two ways. A fixed patient is loaded from the database by
 * id and only its reward is filled in from premade data. A procedural patient is assembled step by
 * step: quality, difficulty score, tier, biome, objective, affixes, map data, editorial text and
 * portrait graphics, each step feeding the next. Every step reads the shared game state's current
 * area and its reputation level data. The procedural path also reads the first entry of the
 * progression state's next-patient override queue and removes that entry only after the patient is
 * complete. Editorial text data is loaded once in the constructor and reused by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CollectionsUtility = Mitevel.Collections.CollectionsUtility;
using Mitevel.Patterns;
using Mitevel.Transposition.MapEditor;
using Mitevel.Transposition;
using Mitevel.VFX.VFXMaker;

/// <summary>
/// Keeps no state between calls beyond its constructor dependencies. Objects taken from override
/// parameters or from the override queue are used as they are. They may have their description or
/// boss id written onto them, so those writes are visible to whoever else holds them.
/// </summary>
public class PatientGenerator
{
    /// <summary>
    /// Manifestation id given to the first patient when its database entry names none.
    /// </summary>
    public const string PATIENT_MANIFESTATION_TAUNT = "PatientManifestationTaunt";
    public const string PATIENT_MANIFESTATION_SELF_ESTEEM = "PatientManifestationSelfEsteem";

    public const float MAX_REP_DIFFFICULTY_INCREASE = 0.2f;
    public const float MAX_REP_REWARD_INCREASE = 0.5f;
    /// <summary>
    /// Bounds of the base reputation roll in CalculateReputation. The upper bound is passed plus
    /// one because Unity's integer Random.Range excludes its maximum. With both set to 10, the base
    /// is always 10 before the objective multiplier.
    /// </summary>
    public const int MIN_REP_REWARD = 10;
    public const int MAX_REP_REWARD = 10;
    
    /// <summary>
    /// File name handed to the JSON serializer in the constructor. The loaded data supplies names,
    /// subjects, adjectives, trivia and objective text.
    /// </summary>
    public const string PATIENT_EDITORIAL_FILE = "Patient_editorial_data.json";

    /// <summary>
    /// Database id fetched by GenerateFirstPatient.
    /// </summary>
    public const string FIRST_PATIENT_ID = "FirstPatient";
    
    public const string MAINSTORY_MAUREL = "MainStory_Maurel";

    /// <summary>
    /// Read-only view of the editorial data loaded in the constructor. It is the same object the
    /// name, trivia and story pickers read from.
    /// </summary>
    public PatientGenerationEditorialData EditorialGenerationData => _editorialGenerationData;

    /// <summary>
    /// Strike synapse id for tier T0; the ids for the other tiers are written inline in
    /// GetStrikeSynapseIdFromTier.
    /// </summary>
    public const string STRIKE_I_ID = "Strike I";
    
    /// <summary>
    /// Holds one portrait list per graphics type and the male and female silhouette lists used for
    /// procedural patients.
    /// </summary>
    private PatientsScriptableObject _patientsSo;
    
    /// <summary>
    /// Provides each biome's minimum tier and the sub-biome pickers used by GenerateBiome and
    /// GeneratePatientMap.
    /// </summary>
    private BiomeScriptableObject _biomeSo;
    
    /// <summary>
    /// Shared game state. The current area, area reputation levels, progression unlocks and the
    /// next-patient override queue are all read here, and GeneratePatient shortens that queue.
    /// </summary>
    private GameState _gameState;
    private GameDataDatabase _gameDataDatabase;
    private AffixInterpreter _affixInterpreter;
    /// <summary>
    /// Source of tier ranges, weighted rolls, per-quality gameplay values, reward ranges and item
    /// reward generation.
    /// </summary>
    private ProceduralGenerationScriptableObject _proceduralGenerationSo;
    
    private PatientGenerationEditorialData _editorialGenerationData;

    /// <summary>
    /// Returns one patient. A forced id, or a unique id from the override parameters that no
    /// current patient already has, diverts into the fixed-patient path. Otherwise each generated
    /// value feeds the next, so the order of steps must be kept. totalPatientCount is the size of
    /// the batch being filled, and it drives the per-tier minimum logic.
    /// </summary>
    public Patient GeneratePatient(List<Patient> currentPatients, int totalPatientCount,string forcedPatientId = "", PatientGenerationOverrideParams overrideParams = null)
    {
        Area currentArea = _gameState.hubState.currentArea;
		
		// Awfully bad practice but the guaranteed first auto-generated patient cannot be a unique otherwise we might have both the logic ID patient and the uniquely generated ID one. Fuck RNGesus.
		if (overrideParams != null 
			&& !string.IsNullOrEmpty(overrideParams.uniquePatientId)
            && string.IsNullOrEmpty(forcedPatientId) 
            && currentPatients.Find(x => x.Id == overrideParams.uniquePatientId) == null)
		{
            // The unique id is promoted to a forced id only when none was passed and no patient in
            // the list already carries it. This route therefore never adds a second copy of a
            // unique patient already present.
            forcedPatientId = overrideParams.uniquePatientId;
        }

        if (!string.IsNullOrEmpty(forcedPatientId))
        {
            // Fixed path: the patient comes whole from the database. Only its reward is rebuilt,
            // and only when the patient has no procedural reward id override.
            Patient patient = _gameDataDatabase.GetPatientInstance(forcedPatientId);

            if (string.IsNullOrEmpty(patient.ProceduralRewardIdOverride))
            {
                // Resolves the patient's affix ids to affix data so reward generation can read
                // multipliers such as reputation or extra reward choices. A patient with null
                // affixes gets an empty list.
                List<PatientAffixData> patientAffixData = new List<PatientAffixData>();
                if (patient.Affixes != null)
                {
                    foreach (string affixId in patient.Affixes.Keys)
                    {
                        patientAffixData.Add(_gameDataDatabase.GetPatientAffixInstance(affixId));
                    }
                }

                // The area's reputation level supplies the item rarity bonus and the tier bounds
                // used when the premade reward has to roll missing values.
                ReputationLevelData currentAreaReputationLevelData = currentArea.GetReputationLevelData(_gameState.hubState.areaStates[currentArea.Id].reputationLevel);

                patient.MapData.mapReward =
                    GeneratePremadeMapReward(patient, currentPatients, patientAffixData, patient.Affixes,
                        currentAreaReputationLevelData);

                // Initialisation runs on the freshly assigned reward: InitializeData first, then
                // InitializeUniqueItemData, in the same order as GenerateFirstPatient.
                patient.MapData.mapReward.InitializeData(_gameState.progressionState, _gameDataDatabase,
                    _affixInterpreter);
                patient.MapData.mapReward.InitializeUniqueItemData(_gameState.progressionState, _gameDataDatabase,
                    _affixInterpreter, _proceduralGenerationSo);
            }

            // Patients from this path are flagged unique whether or not their reward was rebuilt.
            patient.IsUnique = true;
            WLog.Log("Generated unique patient " + Singleton<LocUtility>.Instance.GetLocStringText(patient), WLog.LogLevel.fundamental);
            return patient;
        }

        // A missing or negative forced value means roll. A non-negative value is cast straight to
        // the enum, so the override must hold a valid Quality value. Tier and biome below follow
        // the same convention.
        Quality quality = (overrideParams?.forcedQuality ?? -1) < 0
            ? GeneratePatientQuality(currentPatients, currentArea.GetReputationLevelData(_gameState.hubState.areaStates[currentArea.Id].reputationLevel))
            : (Quality)overrideParams.forcedQuality;

        // The difficulty score drives the rest. The tier is derived from it, and the map's hidden
        // difficulty, reward score and reward tier all come from it. A forced tier is turned into
        // a score through GetRandomTierDifficulty, and the tier below is then derived back from
        // that score.
        int averageDifficultyScore = (overrideParams?.forcedTier ?? -1) < 0 ?
            GenerateMapDifficultyScore(currentPatients, totalPatientCount, currentArea.GetReputationLevelData(_gameState.hubState.areaStates[currentArea.Id].reputationLevel))
            : _proceduralGenerationSo.GetRandomTierDifficulty((Tier)overrideParams.forcedTier);

        Tier tier = _proceduralGenerationSo.GetTier(averageDifficultyScore);

        // A forced biome skips every tier, area and unlock check done in GenerateBiome.
        Biome biome = (overrideParams?.forcedBiome ?? -1) < 0
            ? GenerateBiome(currentArea, tier)
            : (Biome)overrideParams.forcedBiome;

        // Only the first queued override is read, here and inside GeneratePatientMap. It is
        // removed at the end, so each entry is consumed by one procedural patient.
        bool reward_overrides_exist = _gameState.progressionState.nextPatientRewardOverrides != null && _gameState.progressionState.nextPatientRewardOverrides.Count > 0;
        
        MapObjective mapObjective = null;
        
        // Objective precedence runs in three steps: first the override parameter options, then the
        // queued override's objective, then a fresh roll.
        if (overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.forcedObjectiveOptions))
        {
            mapObjective = CollectionsUtility.GetRandom(overrideParams.forcedObjectiveOptions);
        }
        else if (reward_overrides_exist && _gameState.progressionState.nextPatientRewardOverrides[0].mapObjectiveOverride != null)
            mapObjective = _gameState.progressionState.nextPatientRewardOverrides[0].mapObjectiveOverride;
        else
            mapObjective = GenerateMapObjective(currentPatients, tier, biome);

        // Objectives taken from overrides may arrive without text, while rolled ones already carry
        // it. The description is written onto the objective object itself, which is shared with
        // the list it came from.
        if (string.IsNullOrEmpty(mapObjective.objectiveDesc))
        {
            mapObjective.objectiveDesc = GenerateMapObjectiveDesc(mapObjective);
        }

        // Affixes are rolled first and the added affixes are merged afterwards. An added affix
        // whose id was already rolled is skipped, so the rolled tier wins.
        Dictionary<string, Tier> affixes = GeneratePatientAffixes(quality, biome, tier, _gameDataDatabase.GetPatientAffixes(), mapObjective);
        
        if(overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.addedPatientAffixes))
        {
            foreach(var affix in overrideParams.addedPatientAffixes)
            {
                if (!affixes.ContainsKey(affix.Key))
                {
                    affixes.Add(affix.Key, affix.Value);
                }
            }
        }

        MapInformationData mapData;
        // A queued map replaces GeneratePatientMap entirely, so the objective and reward chosen
        // above never reach the map data. The two checks that follow fill in a name and a
        // description the queued map may lack.
        if (reward_overrides_exist && _gameState.progressionState.nextPatientRewardOverrides[0].mapInformationData != null)
            mapData = _gameState.progressionState.nextPatientRewardOverrides[0].mapInformationData;
        else
            mapData = GeneratePatientMap(currentPatients, averageDifficultyScore, affixes, quality, biome, tier, currentArea.GetReputationLevelData(_gameState.hubState.areaStates[currentArea.Id].reputationLevel), mapObjective, overrideParams);
        if (string.IsNullOrEmpty(mapData.mapName))
            mapData.mapName = Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetSubBiomeLocKey(mapData.subBiomes));
        
        if (string.IsNullOrEmpty(mapData.mapObjective.objectiveDesc)) //Shouldn't be true if generated by GeneratePatient, but can be true if patient comes from other methods
            mapData.mapObjective.objectiveDesc = GenerateMapObjectiveDesc(mapData.mapObjective);

        // Editorial text is keyed to the map's objective rather than the one chosen above. This
        // matters when a queued map brought its own objective.
        PatientEditorial editorial = GeneratePatientEditorial(currentPatients, mapData.mapObjective, overrideParams, affixes);
        if (reward_overrides_exist && !string.IsNullOrEmpty(_gameState.progressionState.nextPatientRewardOverrides[0].sumUpDialogueLineOverride))
        {
            editorial.story.SumUpDialogueLine = _gameState.progressionState.nextPatientRewardOverrides[0].sumUpDialogueLineOverride;
        }

        PatientGraphics patientGraphics;
        // Graphics options from the override parameters take precedence. Otherwise the indices
        // picked by the editorial step are packed with a white tint.
        if (overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.patientGraphicsOptions))
        {
            patientGraphics = CollectionsUtility.GetRandom(overrideParams.patientGraphicsOptions);
        }
        else
        {
            patientGraphics = new PatientGraphics(editorial.portraitIndex, editorial.portraitVariantIndex, new SerializableColor(1, 1, 1, 1), editorial.Type, editorial.silhouetteIndex);
        }

        // The last argument is the override's minimum neural activity enhance value, or 0 when no
        // override parameters were given.
        Patient generatedPatient = new Patient(
            editorial.name, 
            editorial.subject, 
            editorial.adjective, 
            editorial.trivia, 
            editorial.isMale, 
            editorial.isOld, 
            quality, 
            patientGraphics,
            editorial.story, 
            mapData, 
            affixes, 
            overrideParams != null ? overrideParams.minNeuralActivityEnhanceOverride : 0);

        generatedPatient.IsUnique = false;

		if (reward_overrides_exist)
		{
			// The map id override is applied to the finished patient. The queue entry is removed
			// only after GeneratePatientMap has already read its reward.
			if (!string.IsNullOrEmpty(_gameState.progressionState.nextPatientRewardOverrides[0].mapIdOverride))
				generatedPatient.PremadeMapIdOverride = _gameState.progressionState.nextPatientRewardOverrides[0].mapIdOverride;

			_gameState.progressionState.nextPatientRewardOverrides.RemoveAt(0);
		}

        WLog.Log($"Generated patient {Singleton<LocUtility>.Instance.GetLocStringText(generatedPatient)}, difficulty: {generatedPatient.MapData.hiddenDifficultyScore}", WLog.LogLevel.fundamental);
        return generatedPatient;
    }

    /// <summary>
    /// Builds the scripted opening patient from its database entry without rolling anything. Its
    /// reward is dereferenced directly, so the entry must carry map reward data. A missing
    /// manifestation id defaults to the taunt id.
    /// </summary>
    public Patient GenerateFirstPatient()
    {
        Patient patient = _gameDataDatabase.GetPatientInstance(FIRST_PATIENT_ID);

        patient.MapData.mapReward.InitializeData(_gameState.progressionState, _gameDataDatabase, _affixInterpreter);
        patient.MapData.mapReward.InitializeUniqueItemData(_gameState.progressionState, _gameDataDatabase, _affixInterpreter, _proceduralGenerationSo);

        if (String.IsNullOrEmpty(patient.PatientManifestationId))
            patient.PatientManifestationId = PATIENT_MANIFESTATION_TAUNT;

        patient.IsUnique = true;

		_patientsSo.GetUniquePatientGraphics(patient.Id);

        return patient;
    }

    /// <summary>
    /// Picks quality in stages. Before the "Rare patients" unlock the result is always NORMAL.
    /// After it, the first quality, in the dictionary's key order, whose minimum count in the
    /// current list is unmet is returned. Only when every minimum is met does it roll among the
    /// levels that are not excluded. A minimum wins over an exclusion and logs a warning.
    /// </summary>
    private Quality GeneratePatientQuality(List<Patient> currentPatients, ReputationLevelData currentAreaReputationLevelData)
    {
        if(!_gameState.progressionState.progressionUnlocks.HasCompleted("Rare patients"))
        {
            return Quality.NORMAL;
        }

        List<Quality> excludedQualities = currentAreaReputationLevelData.excludedPatientQualityLevels;
        foreach (var constrainedQuality in currentAreaReputationLevelData.minimumPatientCountPerQuality.Keys)
        {
            int minCount = currentAreaReputationLevelData.minimumPatientCountPerQuality[constrainedQuality];
            // Example: a minimum of 1 for a quality with no current patient of that quality gives
            // the next patient that quality, with no roll.
            if (currentPatients.FindAll(x => x.Quality == constrainedQuality).Count < minCount)
            {
                if (excludedQualities.Contains(constrainedQuality))
                {
                    WLog.LogWarning($"Data bug: Area {_gameState.hubState.currentArea.Name} has a min quality count of {minCount} on {constrainedQuality} even though that quality level is excluded. Exclusion will be ignored.", WLog.LogLevel.fundamental);
                }
                return constrainedQuality;
            }
        }

        // Rolls one of 5 quality levels minus the excluded count, so the roll range shrinks as
        // exclusions grow. The roll counts the levels left, in enum order: with the lowest level
        // excluded, a roll of 0 gives the second one.
        int roll = _proceduralGenerationSo.RandomRoll(currentAreaReputationLevelData.patientQualityProbabiltyFactor, 5 - (currentAreaReputationLevelData.excludedPatientQualityLevels?.Count ?? 0));
        // A null exclusion list counts as no exclusions, both in the roll size and in the filter,
        // giving a full five-level roll.
        return Enumerable.Range(0, 5).Select(x => (Quality)x).Where(x => excludedQualities == null || !excludedQualities.Contains(x)).ElementAt(roll);
    }

    /// <summary>
    /// Rolls up to (int)quality affixes for a procedural patient and returns a map from affix id to
    /// the tier the affix applies at.
    /// </summary>
    private Dictionary<string, Tier> GeneratePatientAffixes(Quality quality, Biome biome, Tier patientTier, List<PatientAffixData> patientAffixDb, MapObjective mapObjective)
    {
        // note how in Mitevel 1 an overdump always happened after the last rarity bracket - given that there would always at least one affix for T0 rarity, there was an implicit softcap into placing affixes on T1 that way
        // I thought it would be interesting to have an actual hardcap to force the player to spend currencies in more diverse way.

        Dictionary<string, Tier> generatedAffixIds = new Dictionary<string, Tier>();

        List<PatientAffixData> patientAffixes = new List<PatientAffixData>();

        // Pre-filters the whole database once. An affix must be allowed at this tier and quality
        // and share at least one bit with the objective's type flags. If nothing passes, an empty
        // map is returned.
        patientAffixDb = patientAffixDb.Where(x => x.minTier <= patientTier && x.minQuality <= quality && (x.compatibleObjectiveTypes & mapObjective.objectiveType) != 0).ToList();

        if (patientAffixDb.Count == 0)
        {
            WLog.Log($"No available affixes at all for patient quality {quality} at tier {patientTier}", WLog.LogLevel.fundamental);
            return generatedAffixIds;
        }

        List<List<PatientAffixData>> affixesPerRarity = new List<List<PatientAffixData>>();
        
        // Buckets the candidates by rarity 0 to 10. An affix whose rarity falls outside that range
        // can never be picked.
        for (int i = 0; i <= 10; i++)
        {
            affixesPerRarity.Add(patientAffixDb.FindAll(x => x.rarity == i));
        }

        // One attempt is made per quality step, and each attempt adds at most one affix. A patient
        // can therefore end with fewer affixes than its quality value when the pool runs dry.
        var numAffixesToGenerate = (int)quality;

        // Unity's integer Random.Range excludes its maximum. Quality value 3 gives 0 or 1, and
        // quality value 4 gives 0 to 2. The clamp keeps the result between 0 and 3 for low quality
        // values too.
        var bonusRarity = Mathf.Clamp(UnityEngine.Random.Range(0, ((int)quality) - 1), 0, 3); //This slightly boosts the tier for better quality patients

        for (int i = 0; i < numAffixesToGenerate; i++)
        {
            // Rarity for this attempt is a roll over 11 values plus the bonus, clamped to 0
            // through 10. Example: a roll of 9 plus a bonus of 2 gives 11, which is clamped to 10.
            var rarityGenerated = Mathf.Clamp(_proceduralGenerationSo.RandomRoll(2f, 11) + bonusRarity, 0, 10);

            // Walks down from the rolled rarity to 0 and takes the first bucket holding an
            // eligible affix. High rolls fall back to lower rarities instead of failing; if even
            // rarity 0 has nothing, the attempt adds no affix.
            for (int tryRarity = rarityGenerated; tryRarity > -1; tryRarity--)
            {
                var affixesForRarity = affixesPerRarity[tryRarity];
                
                // Eligibility is rechecked each attempt against the affixes already chosen. A
                // candidate must be rollable and fit the biome, and it must not already be chosen.
                // It must not share an exclusive type (bonus, malus, curse or forced maxed
                // infusion) with a chosen affix. It must not list a chosen affix as incompatible;
                // only the candidate's own list is read.
                affixesForRarity = affixesForRarity.Where(x =>
                    x.canBeRolledFor 
                    && (x.compatibleBiomes & biome) != 0
                    && patientAffixes.Find(y => x.Id == y.Id) == null
                    && ((x.affixType & (PatientAffixData.PatientAffixType.bonus | PatientAffixData.PatientAffixType.malus | PatientAffixData.PatientAffixType.curse | PatientAffixData.PatientAffixType.ForceMaxedAffixInfusion)) == 0
                        || patientAffixes.Find(y => y.affixType == x.affixType) == null)
                    && patientAffixes.Find(y => x.incompatibleAffixIds.Contains(y.Id)) == null
                ).ToList();
            
                if (affixesForRarity.Count != 0)
                {
                    int affixIndex = UnityEngine.Random.Range(0, affixesForRarity.Count);
                    PatientAffixData chosenAffix = (PatientAffixData)affixesForRarity[affixIndex].Clone();
                    patientAffixes.Add(chosenAffix);
                
                    break;
                }
            }
        }

        foreach (PatientAffixData patientAffix in patientAffixes)
        {
            // Affixes flagged all-tiers-at-T0 are pinned to T0, and the rest take the patient's
            // tier. Ids are already distinct because repeats were filtered out, so Add cannot
            // collide.
            generatedAffixIds.Add(patientAffix.Id, patientAffix.allTiersAtT0 ? Tier.T0 : patientTier);
        }

        return generatedAffixIds;
    }

    /// <summary>
    /// Builds the text and portrait data. Gender and age are independent coin flips. Each text
    /// field takes a random override option when options are supplied, and otherwise a random entry
    /// from the editorial data.
    /// </summary>
    private PatientEditorial GeneratePatientEditorial(List<Patient> generatedPatients, MapObjective mapObjective, PatientGenerationOverrideParams overrideParams,Dictionary<string,Tier> affixes)
    {
        var editedEditorial = new PatientEditorial();

        editedEditorial.isMale = UnityEngine.Random.value < 0.5f;
        editedEditorial.isOld = UnityEngine.Random.value < 0.5f;
        
        // The generic name picker receives the current list and the count of procedural patients
        // already met.
        editedEditorial.name = overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.editorialNameOptions)
            ? CollectionsUtility.GetRandom(overrideParams.editorialNameOptions)
            : _editorialGenerationData.GetRandomName(editedEditorial.isMale, generatedPatients, _gameState.progressionState.proceduralPatientMet);

        editedEditorial.subject = overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.editorialSubjectOptions)
            ? CollectionsUtility.GetRandom(overrideParams.editorialSubjectOptions)
            : _editorialGenerationData.GetRandomSubject(editedEditorial.isMale, editedEditorial.isOld);
        editedEditorial.adjective = overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.editorialAdjectiveOptions)
            ? CollectionsUtility.GetRandom(overrideParams.editorialAdjectiveOptions)
            : _editorialGenerationData.GetRandomAdjective(editedEditorial.isMale);
        editedEditorial.trivia = GeneratePatientTrivia(editedEditorial.isMale);
        // A generated story has an empty first slot, followed by success, failure and dialogue
        // text chosen for the objective.
        editedEditorial.story = overrideParams != null && !CollectionsUtility.NullOrEmpty(overrideParams.editorialStoryOptions)
            ? CollectionsUtility.GetRandom(overrideParams.editorialStoryOptions)
            : new PatientStory(new string[0], GeneratePatientSuccess(mapObjective), GeneratePatientFailure(mapObjective),
                GenerateDialogueLine(mapObjective));
        
        // The silence affix overwrites name, trivia and story after they were picked. Only the
        // first word of the picked name is kept, inside the localised template. The silent flag
        // also switches the graphics type to a silent one.
        bool isSilent = affixes != null && affixes.ContainsKey("Unique_Silence_FaintOne");
        if (isSilent)
        {
            string[] name = editedEditorial.name.Split(' ');
            editedEditorial.name = Singleton<LocUtility>.Instance.GetLocStringText("patientEditorial_faintOne").Replace("{name}", name[0]);
            editedEditorial.trivia = Singleton<LocUtility>.Instance.GetLocStringText("patient_silentTrivia");
            editedEditorial.story = new PatientStory(new string[]{}, "patient_silentTrivia", "patient_silentTrivia", "patient_silentStory");
        }
        
        // Runs last because the silent flag decides the graphics type and therefore which portrait
        // list is used.
        GeneratePatientSilhouetteAndPortrait(editedEditorial,editedEditorial.isMale,editedEditorial.isOld,generatedPatients, isSilent);

        return editedEditorial;
    }

    private string GeneratePatientTrivia(bool isMale)
    {
        return _editorialGenerationData.GetRandomTrivia(isMale);
    }

    private string GeneratePatientSuccess(MapObjective mapObjective)
    {
        return _editorialGenerationData.GetRandomSuccess(mapObjective);
    }

    private string GeneratePatientFailure(MapObjective mapObjective)
    {
        return _editorialGenerationData.GetRandomFailure(mapObjective);
    }

    private string GenerateDialogueLine(MapObjective mapObjective)
    {
        return _editorialGenerationData.GetRandomDialogueLine(mapObjective);
    }

    /// <summary>
    /// Chooses a graphics type from gender, age and silence. It then picks a portrait, a variant
    /// and a silhouette that avoid those already used by comparable patients whenever a free one
    /// exists. The silhouette spot index is always 0.
    /// </summary>
    private void GeneratePatientSilhouetteAndPortrait(PatientEditorial editedEditorial, bool isMale,bool isOld, List<Patient> generatedPatients, bool isSilent)
    {
        int silhouetteSpotIndex = 0;
        
        //Silhouette and portrait depend on type + lists chosen
        PatientGraphics.eType type = PatientGraphics.eType.youngMan;
        // Silence is checked first, so it takes priority over age. The six branches cover every
        // combination, so the young man default is always replaced.
        if (isMale & isSilent)
        {
            type = PatientGraphics.eType.silentMan;
        }
        else if (!isMale & isSilent)
        {
            type = PatientGraphics.eType.silentWoman;
        }
        else if (isMale && !isOld)
        {
            type = PatientGraphics.eType.youngMan;
        }
        else if (!isMale && !isOld)
        {
            type = PatientGraphics.eType.youngWoman;
        }
        else if (isMale & isOld)
        {
            type = PatientGraphics.eType.oldMan;
        }
        else if (!isMale & isOld)
        {
            type = PatientGraphics.eType.oldWoman;
        }

        int silhouetteIndex = 0;
        
        //great unoptimised loop to avoid duplicate portraits right after transition

        int generatedPortraitIndex = -1;
        
        int generatedPortraitVariant = 0;

        bool done = false;
        
        // Portrait collisions are checked only against patients of the same gender and age, while
        // silhouette collisions are checked against the same gender alone.
        List<Patient> patientsWithSameGenderOldness =
            generatedPatients.FindAll(x => x.IsMale == isMale && x.IsOld == isOld);
        
        List<int> alreadyUsedPortraitsIndexes = new List<int>();

        foreach (var patient in patientsWithSameGenderOldness)
        {
            alreadyUsedPortraitsIndexes.Add(patient.PatientGraphics.PortraitIndex);
        }
        
        List<Patient> patientsWithSameGender =
            generatedPatients.FindAll(x => x.IsMale == isMale);
        
        List<int> alreadyUsedSilhouettesIndexes = new List<int>();

        foreach (var patient in patientsWithSameGender)
        {
            alreadyUsedSilhouettesIndexes.Add(patient.PatientGraphics.SilhouettteIndex);
        }


        List<PortraitVariants> portraits = null;
        
        switch (type)
        {
            case PatientGraphics.eType.youngMan:
                portraits = _patientsSo.youngManPortraits;
                break;
            
            case PatientGraphics.eType.youngWoman:
                portraits = _patientsSo.youngWomanPortraits;
                break;
            
            case PatientGraphics.eType.oldMan:
                portraits = _patientsSo.oldManPortraits;
                break;
            
            case PatientGraphics.eType.oldWoman:
                portraits = _patientsSo.oldWomanPortraits;
                break;
            
            case PatientGraphics.eType.silentMan:
                portraits = _patientsSo.silentManPortraits;
                break;
            
            case PatientGraphics.eType.silentWoman:
                portraits = _patientsSo.silentWomanPortraits;
                break;
        }
        
        // Re-rolls until an unused index comes up. The loop ends because when the used list is
        // shorter than the portrait list, at least one index is free even if the list holds
        // duplicates; otherwise any index is accepted. Example: 3 portraits and 3 same-type
        // patients means the first roll is kept.
        while (!done)
        {
            generatedPortraitIndex = UnityEngine.Random.Range(0, portraits.Count);
            
            if (alreadyUsedPortraitsIndexes.Count >= portraits.Count ||
                ( !alreadyUsedPortraitsIndexes.Contains(generatedPortraitIndex) ) )
            {
                done = true;
                // The variant is rolled only for the accepted portrait, across that portrait's own
                // variant list.
                generatedPortraitVariant = UnityEngine.Random.Range(0, portraits[generatedPortraitIndex].portraits.Count);
            }
        }
        
        done = false;

        List<Sprite> silhouettes = type == PatientGraphics.eType.youngMan || type == PatientGraphics.eType.oldMan ? _patientsSo.maleSilhouettes : _patientsSo.femaleSilhouettes;
        
        // Applies the same rejection loop to the silhouette, and it ends for the same reason.
        while (!done)
        {
            silhouetteIndex = UnityEngine.Random.Range(0, silhouettes.Count);
            
            if (alreadyUsedSilhouettesIndexes.Count >= silhouettes.Count ||
                ( !alreadyUsedSilhouettesIndexes.Contains(silhouetteIndex) ) )
            {
                done = true;
            }
        }
        editedEditorial.portraitIndex = generatedPortraitIndex;
        
        editedEditorial.portraitVariantIndex = generatedPortraitVariant;
        
        editedEditorial.silhouetteSpotIndex = silhouetteSpotIndex;
        
        editedEditorial.Type = type;
        
        editedEditorial.silhouetteIndex = silhouetteIndex;

    }

    /// <summary>
    /// Collects each enum value allowed at this tier. A non-zero batch constraint is then the only
    /// other filter. Otherwise the biome must overlap the area's compatible biomes and be unlocked,
    /// where an unlocked mask of 0 means no restriction. The result is a uniform pick from the
    /// survivors.
    /// </summary>
    private Biome GenerateBiome(Area currentArea, Tier tier)
    {
        Biome[] biomes = (Biome[])Enum.GetValues(typeof(Biome));

        List<Biome> possibleBiomes = new List<Biome>();

        foreach (Biome biome in biomes)
        {
            if (_biomeSo.GetBiomeData(biome).minTier <= tier)
            {
                if (_gameState.progressionState.nextPatientBatchBiomeConstraint != 0)
                {
                    if((biome & _gameState.progressionState.nextPatientBatchBiomeConstraint) != 0)
                    {
                        possibleBiomes.Add(biome);
                    }
                }
                else if ((biome & currentArea.CompatibleTranspositionBiomes) != 0)
                {
                    if ((biome & _gameState.progressionState.unlockedBiomes) != 0 || _gameState.progressionState.unlockedBiomes == 0)
                    {
                        possibleBiomes.Add(biome);
                    }
                }               
            }
        }

        // With a batch constraint and no match, DesolateNightmares is returned. Without one, a
        // warning is logged and any enum value is picked, ignoring tier and unlocks.
        if (possibleBiomes.Count <= 0)
        {
            if (_gameState.progressionState.nextPatientBatchBiomeConstraint != 0)
            {
                return Biome.DesolateNightmares;
            }
            WLog.LogWarning("WARNING: 0 compatible biomes with currentArea.CompatibleTranspositionBiomes = " + currentArea.CompatibleTranspositionBiomes + " and _gameState.progressionState.unlockedBiomes = " + _gameState.progressionState.unlockedBiomes, WLog.LogLevel.fundamental);
            return biomes[UnityEngine.Random.Range(0, biomes.Length)];
        }

        return possibleBiomes[UnityEngine.Random.Range(0, possibleBiomes.Count)];
    }

    /// <summary>
    /// Assembles map data for a procedural patient. The order matters: the reward needs the bonus
    /// rarity computed first, and the name needs the sub-biomes chosen first.
    /// </summary>
    private MapInformationData GeneratePatientMap(List<Patient> currentPatients, int difficulty, Dictionary<string, Tier> affixes, Quality patientQuality, Biome biome, Tier tier, ReputationLevelData currentAreaReputationLevelData, MapObjective mapObjective, PatientGenerationOverrideParams overrideParams = null)
    {
        MapInformationData mapData = new MapInformationData();

        PatientQualityGameplayValues qualityGpValues = _proceduralGenerationSo.patientQualityGameplay[(int)patientQuality];

        mapData.averageDifficultyScore = difficulty;

        List<PatientAffixData> affixData = new List<PatientAffixData>();
        foreach (string affixId in affixes.Keys)
        {
            affixData.Add(_gameDataDatabase.GetPatientAffixInstance(affixId));
        }

        // Hidden difficulty multiplies the score by the quality multiplier and then by each
        // affix's multiplier, truncating after every step. Example: 100 at quality 1.2 gives 120,
        // an affix at 1.5 gives 180, and another at 0.9 gives 162.
        int hiddenDifficulty = (int)(difficulty * qualityGpValues.difficultyMultiplier);
        foreach (PatientAffixData patientAffixData in affixData)
        {
            hiddenDifficulty = (int)(hiddenDifficulty * patientAffixData.difficultyMultiplier);
        }

        mapData.hiddenDifficultyScore = hiddenDifficulty;

        mapData.biome = biome;
        mapData.factionCompatibility = GenerateMapFactionCompatibility(mapData.biome, affixData);

        // The reward score equals the difficulty score, so the reward tier tracks the map's
        // difficulty tier.
        mapData.averageRewardScore = GenerateMapRewardScore(difficulty);

        mapData.mapSize = GenerateMapSize(currentPatients, mapData.averageDifficultyScore);
        mapData.roomQualityProbabilityFactor = qualityGpValues.roomQualityProbabilityFactor;

        // Power level starts from the quality value and is scaled only by the first
        // increased-power-level affix found. That affix is read at its own tier, or at T0 when
        // pinned.
        mapData.powerLevelMultiplier = qualityGpValues.powerLevelMultiplier;
        PatientAffixData powerLevelRelatedAffixData =
            affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.increasedPowerLevel);
        if (powerLevelRelatedAffixData != null)
        {
            mapData.powerLevelMultiplier *=
                (float)powerLevelRelatedAffixData.GetAffixValue("powerLevelMult",
                    powerLevelRelatedAffixData.allTiersAtT0
                        ? Tier.T0
                        : affixes[powerLevelRelatedAffixData.Id]).value;
        }

        // Any no-awareness-gain affix disables awareness gain, and nothing here turns it back on.
        if (affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.noAwarenessGain) != null)
            mapData.disableAwarenessGain = true;

        // Bonus rarity sums three sources: the quality value, the first increased-rarity affix and
        // the area's reputation level. Example: 1 + 2 + 1 gives 4.
        mapData.bonusItemRarity = qualityGpValues.rewardRarityBonus;

        PatientAffixData bonusItemRarityAffixData =
            affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.increasedRarity);

        if (bonusItemRarityAffixData != null)
        {
            mapData.bonusItemRarity += (int)(long)bonusItemRarityAffixData.GetAffixValue("rarity", bonusItemRarityAffixData.allTiersAtT0 ? Tier.T0 : affixes[bonusItemRarityAffixData.Id]).value;
        }

        mapData.bonusItemRarity += currentAreaReputationLevelData.patientItemRarityBonus;

        Reward rewardOverride = null;
        // A non-empty queue takes precedence even when its first entry has no reward. In that case
        // the override parameter's reward is ignored and a reward is generated instead.
        if (_gameState.progressionState.nextPatientRewardOverrides != null && _gameState.progressionState.nextPatientRewardOverrides.Count > 0)
        {
            if (_gameState.progressionState.nextPatientRewardOverrides[0].reward != null)
            {
                rewardOverride = _gameState.progressionState.nextPatientRewardOverrides[0].reward;
            }
        }
        else if (overrideParams?.rewardOverride != null)
        {
            rewardOverride = overrideParams.rewardOverride;
        }

        mapData.mapObjective = mapObjective;

		mapData.mapReward = rewardOverride != null ?
                rewardOverride :
                GenerateMapReward(mapData.averageRewardScore, mapData.averageDifficultyScore, mapData.mapSize, mapData.mapObjective, currentPatients, qualityGpValues, affixData, affixes, mapData.bonusItemRarity, currentAreaReputationLevelData, overrideParams);

        mapData.insightThresholdRewards = null;
        // Prowess stays hidden until at least two transpositions have concluded.
        mapData.hideProwess = _gameState.progressionState.playerStateMetadata.concludedTranspositions < 2;
        mapData.disablePatientState = false;

        // Enhancement is only offered from tier T3 up.
        mapData.canBeEnhanced = tier >= Tier.T3;

        // Sub-biomes follow the objective. Boss and slumber objectives use the boss's signature
        // sub-biomes, kill objectives use the first target's, and all others get a random set
        // compatible with the biome and unlocked sub-biomes.
        switch (mapObjective.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.KillBossEntity:
            case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                if (String.IsNullOrEmpty(mapObjective.bossId)) //guard, should never happen in current implementation but could make scripts easier
                {
                    // Fallback boss: the first entity of a random entity group one tier above the
                    // patient's tier. The chosen id is written onto the objective itself.
                    List<EntityGroupData> entityGroupData = _gameDataDatabase.GetEntityGroups().Where(x => x.tier == tier + 1).ToList();
                    mapObjective.bossId = CollectionsUtility.GetRandom(entityGroupData).entityIds[0];
                }
                TranspositionEntity bossEntity = _gameDataDatabase.GetEntityOrActorInstance(mapObjective.bossId);
                mapData.subBiomes = bossEntity.SignatureSubBiomes > 0
                    ? _biomeSo.GetRandomSingleSubBiome(bossEntity.SignatureSubBiomes)
                    : _biomeSo.GetRandomCompatibleSubBiomes(biome, _gameState.progressionState.unlockedSubBiomes);
                break;

            case TranspositionObjective.ObjectiveType.KillEntities:
                TranspositionEntity targetEntity =
                    _gameDataDatabase.GetEntityOrActorInstance(mapObjective.targetEntities.FirstOrDefault().Key);
                mapData.subBiomes = targetEntity.SignatureSubBiomes > 0
                    ? _biomeSo.GetRandomSingleSubBiome(targetEntity.SignatureSubBiomes)
                    : _biomeSo.GetRandomCompatibleSubBiomes(biome, _gameState.progressionState.unlockedSubBiomes);
                break;

            default:
                mapData.subBiomes = _biomeSo.GetRandomCompatibleSubBiomes(biome, _gameState.progressionState.unlockedSubBiomes);
                break;
        }

        // The first affix, in the dictionary's enumeration order, that has a graphics override
        // wins; later ones are ignored.
        if (!CollectionsUtility.NullOrEmpty(affixes))
        {
            foreach (var affixId in affixes.Keys)
            {
                var affixInstance = _gameDataDatabase.GetPatientAffixInstance(affixId);
                if (affixInstance.mapGraphicsOverride != null)
                {
                    mapData.graphicParametersOverride = affixInstance.mapGraphicsOverride;
                    break;
                }
            }
        }

        // The name comes from the sub-biome key, falling back to the biome key when the sub-biome
        // set yields no key.
        string subBiomeKey = DescriptionParser.GetSubBiomeLocKey(mapData.subBiomes);
        mapData.mapName = String.IsNullOrEmpty(subBiomeKey) ?
            Singleton<LocUtility>.Instance.GetLocStringText(DescriptionParser.GetBiomeLocKey(mapData.biome)) :
            Singleton<LocUtility>.Instance.GetLocStringText(subBiomeKey);

        return mapData;
    }

    /// <summary>
    /// Rolls an objective for the tier and biome, passing the current patients' objectives to the
    /// roll.
    /// </summary>
    private MapObjective GenerateMapObjective(List<Patient> currentPatients, Tier tier, Biome biome)
    {
        // Holds the distinct objective data ids of current patients; empty ids are skipped.
        List<string> existingObjectives = new List<string>();
        foreach (var patient in currentPatients)
        {
            if (!string.IsNullOrEmpty(patient.MapData.mapObjective.objectiveDataId)
                && !existingObjectives.Contains(patient.MapData.mapObjective.objectiveDataId))
            {
                existingObjectives.Add(patient.MapData.mapObjective.objectiveDataId);
            }
        }

        // An objective qualifies when it matches the tier exactly and shares bits with the biome,
        // the unlocked sub-biomes and the unlocked objective types. It also needs a positive area
        // weight and no incompatibility with an existing objective. Every qualifier gets weight 1,
        // so area weights only gate entry and do not bias the roll.
        var availableObjectives = _gameDataDatabase.GetAllMapObjectiveData().Where(objectiveData =>
            objectiveData.tier == tier &&
            (objectiveData.compatibleBiomes & biome) != 0 &&
            (objectiveData.compatibleSubBiomes & _gameState.progressionState.unlockedSubBiomes) != 0 &&
            (objectiveData.objectiveType & _gameState.progressionState.unlockedObjectiveTypes) != 0 &&
            _gameState.hubState.currentArea.MapObjectiveRollWeights.GetWeightsDict().ContainsKey(objectiveData.objectiveType) &&
            _gameState.hubState.currentArea.MapObjectiveRollWeights.GetWeightsDict()[objectiveData.objectiveType] > 0 &&
            objectiveData.incompatibleObjectives.Find(x => existingObjectives.Contains(x)) == null
        ).Select(objectiveData => objectiveData.Id).ToDictionary(x => x, x => 1f);

        RollWeights<string> objectiveRoll = new RollWeights<string>(availableObjectives);
        // The parameterised roll, which receives the existing ids, is used only while there are
        // fewer existing objectives than candidates; otherwise a plain roll is made.
        string objectiveId = existingObjectives.Count < availableObjectives.Count ? objectiveRoll.GetRollParameterized(existingObjectives) : objectiveRoll.GetRoll();
        MapObjectiveData mapObjectiveData = _gameDataDatabase.GetMapObjectiveData(objectiveId);
        string objectiveDesc = GenerateMapObjectiveDesc(mapObjectiveData);
        // The objective is built with an empty string as its second argument and the generated
        // description as its third.
        return new MapObjective(mapObjectiveData, "", objectiveDesc);
    }

    /// <summary>
    /// Builds a description from objective data. The MapObjective overload below produces the same
    /// texts case by case, so a text change has to be made in both.
    /// </summary>
    private string GenerateMapObjectiveDesc(MapObjectiveData mapObjectiveData)
    {
        switch (mapObjectiveData.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.KillBossEntity:
                TranspositionEntity bossEntity = _gameDataDatabase.GetEntityOrActorInstance(mapObjectiveData.bossId);
                // Entity names are wrapped in gold, underlined rich-text tags.
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_KillBossEntity")
                    .Replace("{bossName}", "<color=#FFD700><u>" + bossEntity.Name + "</u></color>");

            case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_TransposeIntoSlumber");

            case TranspositionObjective.ObjectiveType.KillEntities:
                // Only the first target entity and its count are described; any further targets do
                // not appear in the text.
                var targetEntity = mapObjectiveData.targetEntities.FirstOrDefault();
                TranspositionEntity targetTranspositionEntity = _gameDataDatabase.GetEntityOrActorInstance(targetEntity.Key);
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_KillEntities")
                    .Replace("{count}", targetEntity.Value.ToString())
                    .Replace("{entityName}", "<color=#FFD700><u>" + targetTranspositionEntity.Name + "</u></color>");


            case TranspositionObjective.ObjectiveType.ZeroInstability:
                // The returned text keeps a literal "{0}" placeholder, which nothing here fills.
                return DescriptionParser.ColoredText("Stabilize", DescColorType.Gameplay) + " the patient{0}";

            case TranspositionObjective.ObjectiveType.PreserveMemories:
                var targetMemEntity = mapObjectiveData.targetEntities.FirstOrDefault();
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_PreserveMemories")
                    .Replace("{count}", targetMemEntity.Value.ToString());

            default:
                WLog.LogError(
                    "GenerateMapObjectiveDesc() - Unhandled TranspositionObjective.ObjectiveType " +
                    mapObjectiveData.objectiveType, WLog.LogLevel.fundamental);
                // Unhandled objective types log an error and return the literal ERROR, which
                // becomes the objective's description.
                return "ERROR";
        }
    }

    /// <summary>
    /// Produces the same texts as the data overload, built from a live objective that may come from
    /// overrides or queued maps.
    /// </summary>
    private string GenerateMapObjectiveDesc(MapObjective mapObjective)
    {
        switch (mapObjective.objectiveType)
        {
            case TranspositionObjective.ObjectiveType.KillBossEntity:
                TranspositionEntity bossEntity = _gameDataDatabase.GetEntityOrActorInstance(mapObjective.bossId);
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_KillBossEntity")
                    .Replace("{bossName}", "<color=#FFD700><u>" + bossEntity.Name + "</u></color>");

            case TranspositionObjective.ObjectiveType.TransposeIntoSlumber:
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_TransposeIntoSlumber");

            case TranspositionObjective.ObjectiveType.KillEntities:
                var targetEntity = mapObjective.targetEntities.FirstOrDefault();
                TranspositionEntity targetTranspositionEntity =
                    _gameDataDatabase.GetEntityOrActorInstance(targetEntity.Key);
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_KillEntities")
                    .Replace("{count}", targetEntity.Value.ToString())
                    .Replace("{entityName}",
                        "<color=#FFD700><u>" + targetTranspositionEntity.Name + "</u></color>");


            case TranspositionObjective.ObjectiveType.ZeroInstability:
                return DescriptionParser.ColoredText("Stabilize", DescColorType.Gameplay) + " the patient{0}";

            case TranspositionObjective.ObjectiveType.PreserveMemories:
                var targetMemEntity = mapObjective.targetEntities.FirstOrDefault();
                if (!string.IsNullOrEmpty(targetMemEntity.Key))
                {
                    TranspositionEntity entity = _gameDataDatabase.GetEntityOrActorInstance(targetMemEntity.Key);
                }
                return Singleton<LocUtility>.Instance.GetLocStringText("objectiveDesc_PreserveMemories")
                    .Replace("{count}", targetMemEntity.Value.ToString());

            default:
                WLog.LogError(
                    "GenerateMapObjectiveDesc() - Unhandled TranspositionObjective.ObjectiveType " +
                    mapObjective.objectiveType, WLog.LogLevel.fundamental);
                return "ERROR";
        }
    }

    /// <summary>
    /// The faction mask always includes Faction.other. A forced-monster-family affix adds its T0
    /// value and replaces the biome choice. Otherwise each of three biome-specific factions is
    /// added when unlocked. Other biomes log an error and keep only Faction.other.
    /// </summary>
    private Faction GenerateMapFactionCompatibility(Biome biome, List<PatientAffixData> affixData)
    {
        Faction factionCompatibility = Faction.other;

        PatientAffixData forcedMonsterFamilyAffix =
            affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.forcedMonsterFamily);
        if (forcedMonsterFamilyAffix != null)
            factionCompatibility |=
                (Faction)forcedMonsterFamilyAffix.GetAffixValue("monsterFamily", Tier.T0).value;
        else
        {
            if (biome == Biome.DesolateNightmares)
            {
                if ((_gameState.progressionState.unlockedFactions & Faction.scavengers) != 0)
                    factionCompatibility |= Faction.scavengers;
                if ((_gameState.progressionState.unlockedFactions & Faction.faceless) != 0)
                    factionCompatibility |= Faction.faceless;
                if ((_gameState.progressionState.unlockedFactions & Faction.remnants) != 0)
                    factionCompatibility |= Faction.remnants;
            }
            else if (biome == Biome.TwistedDream)
            {
                if ((_gameState.progressionState.unlockedFactions & Faction.mushrooms) != 0)
                    factionCompatibility |= Faction.mushrooms;
                if ((_gameState.progressionState.unlockedFactions & Faction.chimaera) != 0)
                    factionCompatibility |= Faction.chimaera;
                if ((_gameState.progressionState.unlockedFactions & Faction.constructs) != 0)
                    factionCompatibility |= Faction.constructs;
            }
            else
            {
                WLog.LogError($"Biome {biome} not implemented yet", WLog.LogLevel.fundamental);
            }
        }

        return factionCompatibility;
    }

    /// <summary>
    /// Picks the difficulty score while honouring the per-tier minimums of the area's reputation
    /// level.
    /// </summary>
    private int GenerateMapDifficultyScore(List<Patient> currentPatients, int totalPatientCount, ReputationLevelData currentAreaReputationLevelData)
    {
        // Once all patients are at max tier, every new score is drawn uniformly over T3's range,
        // inclusive of both ends.
        if (_gameState.hubState.allPatientsAreMaxTier)
        {
            var t3DiffMinMax = _proceduralGenerationSo.GetTierValueRange(Tier.T3);
            Vector2Int diffMinMax = new Vector2Int(t3DiffMinMax.x, t3DiffMinMax.y);
            return UnityEngine.Random.Range(diffMinMax.x, diffMinMax.y + 1);
        }

        List<Tier> tiers = new List<Tier>(currentAreaReputationLevelData.minimumPatientCountPerTier.Keys);
        // Shuffling randomises which tier is checked first, so when several minimums are unmet, no
        // tier is always served first.
        CollectionsUtility.Shuffle(tiers);

        // This is the sum of all per-tier minimums, not reduced by patients already meeting them.
        int minimumPatientCountLeft = 0;
        foreach (var tier in tiers)
        {
            minimumPatientCountLeft += currentAreaReputationLevelData.minimumPatientCountPerTier[tier];
        }

        // Minimums are enforced when the slots still to fill are no more than that sum, and
        // otherwise on a coin flip. Example: a batch of 6 with 4 current patients and minimums
        // summing to 2 gives 2 <= 2, so the first unmet tier is served.
        if (totalPatientCount - currentPatients.Count <= minimumPatientCountLeft || UnityEngine.Random.value < 0.5f)
        {
            foreach (var tier in tiers)
            {
                int minCount = currentAreaReputationLevelData.minimumPatientCountPerTier[tier];
                if (currentPatients.FindAll(x => _proceduralGenerationSo.GetTier(x.MapData.averageDifficultyScore) == tier).Count < minCount)
                {
                    return _proceduralGenerationSo.GetRandomTierDifficulty(tier);
                }
            }
        }

        // Fallback: a uniform score from the bottom of the area's minimum tier to the top of its
        // maximum tier, inclusive.
        var tierIntervalMinMax = _proceduralGenerationSo.GetTierValueRange(currentAreaReputationLevelData.minTier);
        var minDifficultyForArea = tierIntervalMinMax.x;
        tierIntervalMinMax = _proceduralGenerationSo.GetTierValueRange(currentAreaReputationLevelData.maxTier);
        var maxDifficultyForArea = tierIntervalMinMax.y;
        Vector2Int minMaxDifficultyForArea = new Vector2Int(minDifficultyForArea, maxDifficultyForArea);

        return UnityEngine.Random.Range(minMaxDifficultyForArea.x, minMaxDifficultyForArea.y + 1);
    }

    private int GenerateMapRewardScore(int difficulty)
    {
        return difficulty;
    }

    /// <summary>
    /// Always returns small, whatever the inputs.
    /// </summary>
    private MapLayoutDataOld.MapSize GenerateMapSize(List<Patient> currentPatients, int difficultyScore)
    {
        return MapLayoutDataOld.MapSize.SMALL;
    }

    /// <summary>
    /// Generates currency, experience, reputation and items for a procedural map, or for a fixed
    /// patient that has no premade reward.
    /// </summary>
    private Reward GenerateMapReward(int rewardScore, int difficultyScore, MapLayoutDataOld.MapSize mapSize, MapObjective mapObjective, List<Patient> currentPatients, PatientQualityGameplayValues qualityGpValues, List<PatientAffixData> affixData, Dictionary<string, Tier> affixes, float rewardRarityBonus, ReputationLevelData currentAreaReputationLevelData, PatientGenerationOverrideParams overrideParams)
    {
        Tier tier = _proceduralGenerationSo.GetTier(rewardScore);

        Vector2Int goldRewardRange = _proceduralGenerationSo.GetPatientGoldRewardrange(tier);
        // Currency is rolled inclusively within the tier range and truncated after each
        // multiplier: objective, quality, then the override when it is positive. Example: a roll
        // of 100 with objective 1.5 gives 150, quality 0.8 gives 120, and override 2 gives 240.
        int currency = (int)(UnityEngine.Random.Range(goldRewardRange.x, goldRewardRange.y + 1) * mapObjective.currencyMultiplier);
        currency = (int)(currency * qualityGpValues.currencyRewardMultiplier);
        if (overrideParams != null && overrideParams.currencyMultiplier > 0f)
        {
            currency = (int)(currency * overrideParams.currencyMultiplier);
        }

        Vector2Int xpRewardRange = _proceduralGenerationSo.GetPatientXpRewardRange(tier);
        // Experience follows the same chain using the xp multipliers.
        int experience = (int)(UnityEngine.Random.Range(xpRewardRange.x, xpRewardRange.y + 1) * mapObjective.xpMultiplier);
        experience = (int)(experience * qualityGpValues.xpRewardMultiplier);
        if (overrideParams != null && overrideParams.xpMultiplier > 0f)
        {
            experience = (int)(experience * overrideParams.xpMultiplier);
        }

        // The first currency-and-xp affix scales both values, again truncating.
        PatientAffixData currencyExperienceAffixData = affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.xpAndCurrencyMults);
        if (currencyExperienceAffixData != null)
        {
            currency = (int)(currency * (float)currencyExperienceAffixData.GetAffixValue("currencyMult",currencyExperienceAffixData.allTiersAtT0 ? Tier.T0 : affixes[currencyExperienceAffixData.Id]).value);
            experience = (int)(experience * (float)currencyExperienceAffixData.GetAffixValue("xpMult",currencyExperienceAffixData.allTiersAtT0 ? Tier.T0 : affixes[currencyExperienceAffixData.Id]).value);
        }

        Tier currentTierMin = _gameState.hubState.allPatientsAreMaxTier ? Tier.T3 : currentAreaReputationLevelData.minTier;
        Tier currentTierMax = _gameState.hubState.allPatientsAreMaxTier ? Tier.T3 : currentAreaReputationLevelData.maxTier;

        Vector2Int diffMinMax = _proceduralGenerationSo.GetTierValueRange(currentTierMin);
        Vector2Int difficultyMinMax = new Vector2Int(diffMinMax.x, _proceduralGenerationSo.GetTierValueRange(currentTierMax).y);
        
        int reputation = CalculateReputation(difficultyScore, difficultyMinMax.x, difficultyMinMax.y, mapSize, mapObjective, affixData, affixes);

        // The objective's reward count range is read as a pair: y gives the number of item
        // choices, and x the item quantity passed to the Reward.
        Vector2Int rewardQuantityRange = _proceduralGenerationSo.GetRewardCount(mapObjective.objectiveType);
        Debug.Log($"mapObjective.objectiveType = {mapObjective.objectiveType}; rewardQtyRange = {rewardQuantityRange}");
        int rewardChoices = rewardQuantityRange.y;
        int itemQuantity = rewardQuantityRange.x;

        // The more-reward-choice affix adds to both values, and the quantity is then clamped
        // between 0 and the choice count. Example: range (1,3) with +1 choice and +2 gain gives 4
        // choices and quantity 3.
        PatientAffixData rewardQuantityAffixData = affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.moreRewardChoice);
        if (rewardQuantityAffixData != null)
        {
            rewardChoices += (int)(long)rewardQuantityAffixData.GetAffixValue("rewardChoice",rewardQuantityAffixData.allTiersAtT0 ? Tier.T0 : affixes[rewardQuantityAffixData.Id]).value;
            itemQuantity += (int)(long)rewardQuantityAffixData.GetAffixValue("rewardGain",rewardQuantityAffixData.allTiersAtT0 ? Tier.T0 : affixes[rewardQuantityAffixData.Id]).value;
            itemQuantity = Mathf.Clamp(itemQuantity, 0, rewardChoices);
        }

        List<Patient> generatedPatients = currentPatients;
        int generatedPatientsAmount = generatedPatients.Count;
        List<TypedItemId> existingSynapses = new List<TypedItemId>();
        // Collects, as synapse ids, every current reward item except strike synapses, and passes
        // them to item generation.
        for (int i = 0; i < generatedPatientsAmount; i++)
        {
            if (generatedPatients[i].MapData.mapReward != null && generatedPatients[i].MapData.mapReward.items != null)
            {
                foreach (GenericItem item in currentPatients[i].MapData.mapReward.items)
                {
                    if (!item.GetDataId().Contains("Strike") || item.ItemType != GenericItem.eItemType.synapse)
                    {
                        existingSynapses.Add(new TypedItemId(GenericItem.eItemType.synapse, item.GetDataId()));
                    }
                }
            }
        }

        // Guarantees at least one choice when the objective gives none, at least three patients
        // exist and the collected list is empty.
        if (rewardChoices == 0 && currentPatients.Count >= 3 && existingSynapses.Count == 0)
        {
            WLog.LogWarning("Forcing a reward on patient " + (generatedPatientsAmount + 1), WLog.LogLevel.fundamental);
            rewardChoices++;
        }

        var canGenerateStrikeSynapse = true; //there can only be 1 strike synapses per 3 reward and there can't be 2 strike synapses per batch of 3
        // With fewer than two current patients, strike synapses stay allowed. From two patients
        // on, they stay allowed only when a current reward already holds one.
        if (currentPatients.Count >= 2)
        {
            canGenerateStrikeSynapse = false;
            for (int i = 0; i < generatedPatientsAmount; i++)
            {
                if (generatedPatients[i].MapData.mapReward != null && generatedPatients[i].MapData.mapReward.items != null)
                {
                    foreach (GenericItem item in currentPatients[i].MapData.mapReward.items)
                    {
                        if (item.GetDataId().Contains("Strike") && item.ItemType == GenericItem.eItemType.synapse)
                        {
                            canGenerateStrikeSynapse = true;
                            break;
                        }
                    }
                }
            }
        }

        List<GenericItem> rewardsImpl = new List<GenericItem>();
        if (rewardChoices > 0)
        {
            List<ConstrainedItemGenerationParams> constrainedParams = null;
            // When strike synapses are not allowed, a constraint naming the strike synapse for the
            // reward tier is passed to item generation.
            if (!canGenerateStrikeSynapse)
            {
                constrainedParams = new List<ConstrainedItemGenerationParams>
                {
                    new ConstrainedItemGenerationParams(GenericItem.eItemType.synapse, GetStrikeSynapseIdFromTier(tier))
                };
            }

            // Items are drawn from synapses, ankhs, gear and fusion catalysts, using the patient
            // rarity multiplier plus the map's bonus rarity. With zero choices the item list stays
            // empty.
            rewardsImpl = _proceduralGenerationSo.GenerateItemRewards(tier, rewardScore, rewardChoices, GenericItem.eItemType.synapse | GenericItem.eItemType.ankh | GenericItem.eItemType.gear | GenericItem.eItemType.fusionCatalyst, -1, 0, _proceduralGenerationSo.patientItemRewardRarityMultiplier + rewardRarityBonus, existingSynapses, null, constrainedParams, true, false, -1, "");
        }

        Reward reward = new Reward(rewardsImpl, currency, experience, reputation, itemQuantity);

        return reward;
    }

    /// <summary>
    /// Builds the reward for a fixed patient. Without premade reward data it falls back to
    /// procedural generation with the first quality entry's values. Otherwise each field comes from
    /// the data, and a negative value means roll.
    /// </summary>
    private Reward GeneratePremadeMapReward(Patient p, List<Patient> currentPatients, List<PatientAffixData> affixData, Dictionary<string, Tier> affixes, ReputationLevelData currentAreaReputationLevelData)
    {
        if (p.MapData.mapReward == null)
        {
            // if there is not even an specific map data,
            // generate info from patient difficulty

            p.MapData.bonusItemRarity += currentAreaReputationLevelData.patientItemRarityBonus;

            return GenerateMapReward(p.MapData.averageRewardScore, p.MapData.averageDifficultyScore, p.MapData.mapSize, p.MapData.mapObjective, currentPatients, _proceduralGenerationSo.patientQualityGameplay[0], affixData, affixes, p.MapData.bonusItemRarity, currentAreaReputationLevelData, null);
        }

        List<string> uniqueItemIds = p.MapData.mapReward?.uniqueItemIds;
        var rewardTier = _proceduralGenerationSo.GetTier(p.MapData.averageRewardScore);
        List<GenericItem> items = p.MapData.mapReward.items;
        // Item generation constraints, when present, replace the premade items. Their count sets
        // how many items are generated, and the first constraint's type sets the item type mask.
        if (!CollectionsUtility.NullOrEmpty(p.ItemGenerationConstraints))
        {
            items = _proceduralGenerationSo.GenerateItemRewards(rewardTier, p.MapData.averageRewardScore, p.ItemGenerationConstraints.Count, p.ItemGenerationConstraints[0].type, -1, 0, 0f, null, null, p.ItemGenerationConstraints, false, false, -1, "");
        }

        int currency = 0;
        // A negative premade currency means roll within the tier range, with none of the
        // procedural multipliers.
        if (p.MapData.mapReward != null && p.MapData.mapReward.currency >= 0)
        {
            currency = p.MapData.mapReward.currency;
        }
        else
        {
            Vector2Int goldRewardRange = _proceduralGenerationSo.GetPatientGoldRewardrange(rewardTier);
            currency = UnityEngine.Random.Range(goldRewardRange.x, goldRewardRange.y + 1);
        }

        int experience = 0;
        if (p.MapData.mapReward != null && p.MapData.mapReward.experience >= 0)
        {
            experience = p.MapData.mapReward.experience;
        }
        else
        {
            Vector2Int xpRewardRange = _proceduralGenerationSo.GetPatientXpRewardRange(rewardTier);
            experience = UnityEngine.Random.Range(xpRewardRange.x, xpRewardRange.y + 1);
        }

        int reputation = 0;
        if (p.MapData.mapReward != null && p.MapData.mapReward.reputation >= 0)
        {
            reputation = p.MapData.mapReward.reputation;
        }
        else
        {
            Tier currentTierMin = _gameState.hubState.allPatientsAreMaxTier ? Tier.T3 : currentAreaReputationLevelData.minTier;
            Tier currentTierMax = _gameState.hubState.allPatientsAreMaxTier ? Tier.T3 : currentAreaReputationLevelData.maxTier;

            Vector2Int difficultyMinMax = new Vector2Int(_proceduralGenerationSo.GetTierValueRange(currentTierMin).x, _proceduralGenerationSo.GetTierValueRange(currentTierMax).y);
            reputation = CalculateReputation(p.MapData.averageDifficultyScore, difficultyMinMax.x, difficultyMinMax.y, p.MapData.mapSize, p.MapData.mapObjective, affixData, affixes);
        }

        // Passes the premade unique item ids and one-time ids through, together with the premade
        // choice count.
        Reward reward = new Reward(items, uniqueItemIds, null, p.MapData.mapReward.oneTimeOnlyIds, currency, experience, reputation, p.MapData.mapReward != null ? p.MapData.mapReward.choiceCount : -1);

        return reward;
    }

    /// <summary>
    /// The base roll between MIN_REP_REWARD and MAX_REP_REWARD is scaled by the objective and
    /// rounded, then truncated after the first reputation-multiplier affix. Example: 10 × 1.5 gives
    /// 15, and an affix at 1.2 gives 18.
    /// </summary>
    private int CalculateReputation(int difficulty, int minDifficulty, int maxDifficulty, MapLayoutDataOld.MapSize mapSize, MapObjective mapObjective, List<PatientAffixData> affixData, Dictionary<string, Tier> affixes)
    {
        int reputationReward = Mathf.RoundToInt(UnityEngine.Random.Range(MIN_REP_REWARD, MAX_REP_REWARD + 1) * mapObjective.reputationMultiplier);
        PatientAffixData reputationRewardAffixData =
            affixData.Find(x => x.affixType == PatientAffixData.PatientAffixType.reputationMultiplier);
        if (reputationRewardAffixData != null)
        {
            reputationReward = (int)(reputationReward * (float)reputationRewardAffixData.GetAffixValue("reputationMult", reputationRewardAffixData.allTiersAtT0 ? Tier.T0 : affixes[reputationRewardAffixData.Id]).value);
        }

        return reputationReward;
    }

    /// <summary>
    /// Maps tiers T0 to T5 to strike synapse ids. Any other tier logs an error and returns an empty
    /// id.
    /// </summary>
    private string GetStrikeSynapseIdFromTier(Tier tier)
    {
        switch (tier)
        {
            case Tier.T0: return STRIKE_I_ID;
            case Tier.T1: return "Strike II";
            case Tier.T2: return "Strike III";
            case Tier.T3: return "Strike IV";
            case Tier.T4: return "Strike V";
            case Tier.T5: return "Strike VI";

            default:
                WLog.LogError($"No strike synapse id stored for tier {tier}", WLog.LogLevel.fundamental);
                return "";
        }
    }
    
    /// <summary>
    /// Stores the dependencies and loads the editorial data synchronously from the JSON file, so
    /// the generator is ready to use as soon as construction returns.
    /// </summary>
    public PatientGenerator(GameState gameState, GameDataDatabase gameDataDatabase, ProceduralGenerationScriptableObject proceduralGenerationSO, AffixInterpreter affixInterpreter, PatientsScriptableObject patientsSo, BiomeScriptableObject biomeSo)
    {
        _patientsSo = patientsSo;
        
        _biomeSo = biomeSo;
        
        _gameState = gameState;
        _gameDataDatabase = gameDataDatabase;
        _affixInterpreter = affixInterpreter;

        JsonSerializer serializer = new JsonSerializer();

        _editorialGenerationData = serializer.DeserializeFromJson<PatientGenerationEditorialData>(PATIENT_EDITORIAL_FILE, false);
        
        _proceduralGenerationSo = proceduralGenerationSO;
    }
}
