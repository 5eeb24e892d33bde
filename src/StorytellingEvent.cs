/*
 * Defines the data for scripted story sequences. A StorytellingEvent holds an ordered list of
 * StorytellingEventStep entries, and each step is a typed instruction carrying one id, one float,
 * one int and a string array. The event manager runs the steps in list order and switches on each
 * step's type. The small parameter classes turn a step's id and string array into typed values for
 * step kinds that need more than the generic fields, and each returns null when the array is null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Mitevel.Utility;

[System.Serializable]
public class StorytellingEvent : IGameData
{
    public string Id { get; set; }
    /// <summary>
    /// When non-empty and not among the completed event ids, the manager runs no steps and invokes
    /// the callback at once.
    /// </summary>
    public string dependencyEvent;
    public List<StorytellingEventStep> storytellingEventSteps;
    /// <summary>
    /// When true, the manager releases the input lock and invokes the callback just before the last
    /// step runs, not after it.
    /// </summary>
    public bool callbackBeforeLastStep;
    /// <summary>
    /// Chooses a hard rather than soft input lock, held while steps run and re-taken after a
    /// tooltip step.
    /// </summary>
    public bool forceHardInputLock;

    public IGameData Clone()
    {
        // The copy always gets a new list, so a null source list becomes an empty list in the
        // clone instead of a null reference.
        List<StorytellingEventStep> stepsCopy = new List<StorytellingEventStep>();
        if (storytellingEventSteps != null)
        {
            foreach (StorytellingEventStep step in storytellingEventSteps)
            {
                stepsCopy.Add(step.Clone());
            }
        }
        return new StorytellingEvent(Id, dependencyEvent, stepsCopy, callbackBeforeLastStep, forceHardInputLock);
    }

    /// <summary>
    /// Newtonsoft.Json builds instances through this constructor, matching JSON properties to
    /// parameter names, and passes defaults such as null for absent keys.
    /// </summary>
    [JsonConstructor]
    public StorytellingEvent(string Id, string dependencyEvent, List<StorytellingEventStep> storytellingEventSteps, bool callbackBeforeLastStep, bool forceHardInputLock)
    {
        this.Id = Id;
        this.dependencyEvent = dependencyEvent;
        this.storytellingEventSteps = storytellingEventSteps;
        this.callbackBeforeLastStep = callbackBeforeLastStep;
        this.forceHardInputLock = forceHardInputLock;
    }

    /// <summary>
    /// Gives a usable empty event: empty strings and an empty step list, so loops over steps need
    /// no null check.
    /// </summary>
    public StorytellingEvent()
    {
        Id = "";
        dependencyEvent = "";
        storytellingEventSteps = new List<StorytellingEventStep>();
        callbackBeforeLastStep = false;
        forceHardInputLock = false;
    }
}

[System.Serializable]
public class StorytellingEventStep
{
    /// <summary>
    /// The manager's switch has no default branch, so a step whose type has no case there runs no
    /// action and moves on without waiting. New members added at the end keep the numeric values of
    /// existing ones.
    /// </summary>
    public enum eStorylineStepType
    {
        dialogue,
        thought,
        backgroundSwap,
        fadeIn,
        fadeOut,
        displayTranspoDialogue,
        aveoEvent,
        ftueTooltip,
        wait,
        playMusic,
        restorePreviousMusic,
        storytellingEvent,
        spawnSpecialEntity,
        screenShakeEvent,
        cameraGlitchEvent,
        flipEntityToward,
        moveCameraTo,
        despawnSpecialEntity,
        instability,
        playSound,
        dialogueShakeEvent,
        teleportSpecialEntityTo,
        forceEntityTimescale,
        restoreEntityTimescale,
        fadePostProcess,
        adjustCameraZoom,
        changeCorruptionLevelTo,
        cancelMainObjectiveCompletion,
        saveEvent,
        setSkipVictoryMenu,
        gameEvent,
        unlockObjective,
        fadeMixerSnapshot,
        enablePatientState,
        progressionUnlock,
        completeObjective,
        enableAwareness,
        clearTileEffects,
        rollCredits,
        pauseCombat,
        unpauseCombat,
    };
    public eStorylineStepType type;
    public string id;
    /// <summary>
    /// Meaning depends on type: a fade or wait time in seconds, a music fade, a timescale, or the
    /// zoom target.
    /// </summary>
    public float floatParam;
    /// <summary>
    /// For backgroundSwap, 0 selects the true flag; for setSkipVictoryMenu, any value above 0 means
    /// skip; for instability, it is the amount raised.
    /// </summary>
    public int intParam;
    public string[] stringParams;

    /// <summary>
    /// The new step shares the same stringParams array as this one, so changing its elements
    /// affects both steps.
    /// </summary>
    public StorytellingEventStep Clone()
    {
        return new StorytellingEventStep(type, id, floatParam, intParam, stringParams);
    }

    [JsonConstructor]
    public StorytellingEventStep(eStorylineStepType type, string id, float floatParam, int intParam, string[] stringParams)
    {
        this.type = type;
        this.id = id;
        this.floatParam = floatParam;
        this.intParam = intParam;
        this.stringParams = stringParams;
    }

    public StorytellingEventStep()
    {
        type = eStorylineStepType.dialogue;
        id = "";
        floatParam = 0f;
        intParam = 0;
        stringParams = new string[0];
    }
}

public class SpawnSpecialEntityParameters
{
    public string id;
    public int team;
    public bool isActor;
    public Mitevel.Basics.Position2D pos;
    public bool silentSpawn;
    /// <summary>
    /// The id comes from the step's id field, while every other value is read by key from the
    /// string array.
    /// </summary>
    public static SpawnSpecialEntityParameters FromJson(string id, string[] stringParams)
    {
        if (stringParams == null) { return null; }
        int team = Utility.IntFromStringParam("team", stringParams);
        bool isActor = Utility.BoolFromStringParam("isActor", stringParams);
        Mitevel.Basics.Position2D pos = Utility.PosFromStringParam("pos", stringParams);
        bool silentSpawn = Utility.BoolFromStringParam("silentSpawn", stringParams);
        return new SpawnSpecialEntityParameters(id, team, isActor, pos, silentSpawn);
    }

    public SpawnSpecialEntityParameters(string id, int team, bool isActor, Mitevel.Basics.Position2D pos, bool silentSpawn)
    {
        this.id = id;
        this.team = team;
        this.isActor = isActor;
        this.pos = pos;
        this.silentSpawn = silentSpawn;
    }
}

public class DespawnSpecialEntityParameters
{
    public string id;
    public float duration;
    public bool fadeOut;
    public bool dissolveOut;
    public static DespawnSpecialEntityParameters FromJson(string id, string[] stringParams)
    {
        if (stringParams == null) { return null; }
        float duration = Utility.FloatFromStringParam("duration", stringParams);
        bool fadeOut = Utility.BoolFromStringParam("fadeOut", stringParams);
        bool dissolveOut = Utility.BoolFromStringParam("dissolveOut", stringParams);
        return new DespawnSpecialEntityParameters(id, duration, fadeOut, dissolveOut);
    }

    public DespawnSpecialEntityParameters(string id, float duration, bool fadeOut, bool dissolveOut)
    {
        this.id = id;
        this.duration = duration;
        this.fadeOut = fadeOut;
        this.dissolveOut = dissolveOut;
    }
}

public class TeleportSpecialEntityParameters
{
    public string id;
    public Mitevel.Basics.Position2D pos;
    public static TeleportSpecialEntityParameters FromJson(string id, string[] stringParams)
    {
        if (stringParams == null) { return null; }
        Mitevel.Basics.Position2D pos = Utility.PosFromStringParam("pos", stringParams);
        return new TeleportSpecialEntityParameters(id, pos);
    }

    public TeleportSpecialEntityParameters(string id, Mitevel.Basics.Position2D pos)
    {
        this.id = id;
        this.pos = pos;
    }
}

public class StorytellingTargetParameters
{
    public string id;
    public string targetEntityId;
    public Mitevel.Basics.Position2D targetPos;
    public float duration;
    /// <summary>
    /// The duration is passed in from the step's floatParam, not read from the array, and this
    /// class serves both the flip and camera move steps.
    /// </summary>
    public static StorytellingTargetParameters FromJson(string id, string[] stringParams, float duration)
    {
        if (stringParams == null) { return null; }
        string entityId = Utility.StringFromStringParam("entity", stringParams);
        Mitevel.Basics.Position2D pos = Utility.PosFromStringParam("pos", stringParams);
        return new StorytellingTargetParameters(id, entityId, pos, duration);
    }

    public StorytellingTargetParameters(string id, string targetEntityId, Mitevel.Basics.Position2D targetPos, float duration)
    {
        this.id = id;
        this.targetEntityId = targetEntityId;
        this.targetPos = targetPos;
        this.duration = duration;
    }
}

public class StorytellingZoomParameters
{
    public float target;
    public float duration;
    public DG.Tweening.Ease ease;
    public bool yield;
    public float comesBackAfter;
    /// <summary>
    /// The id argument is not used; the zoom target comes from the step's floatParam.
    /// </summary>
    public static StorytellingZoomParameters FromJson(string id, string[] stringParams, float target)
    {
        if (stringParams == null) { return null; }
        float duration = Utility.FloatFromStringParam("duration", stringParams);
        DG.Tweening.Ease ease = Utility.EnumFromStringParam<DG.Tweening.Ease>("ease", stringParams);
        bool yield = Utility.BoolFromStringParam("yield", stringParams);
        float comesBackAfter = Utility.FloatFromStringParam("comesBackAfter", stringParams);
        // The constructor takes comesBackAfter before yield, the reverse of the order they are
        // read in above.
        return new StorytellingZoomParameters(target, duration, ease, comesBackAfter, yield);
    }

    public StorytellingZoomParameters(float target, float duration, DG.Tweening.Ease ease, float comesBackAfter, bool yield)
    {
        this.target = target;
        this.duration = duration;
        this.ease = ease;
        this.comesBackAfter = comesBackAfter;
        this.yield = yield;
    }
}
