/*
 * Holds the running tallies and settings of one transposition: xp per entity, damage counters,
 * multipliers, drop rates, outcome flags and a duration timer. The constructor gives every
 * collection an empty instance and every multiplier and rate its starting value. The public fields
 * can then be updated directly, xp is added through AddEntityXp, and the run is bracketed by
 * StartTranspositionTimer and StopTranspositionTimer.
 */
using System.Collections.Generic;
using System.Diagnostics;

public class TranspositionData
{
    /// <summary>
    /// Starting values copied into enemyDropRate and bossDropRate by the constructor.
    /// </summary>
    public const float BASE_ENEMY_DROP_RATE = 0.02f;
    public const float BASE_BOSS_DROP_RATE = 0.1f;

    /// <summary>
    /// patient, mapIdOverride and the other fields the constructor leaves alone start at null, zero
    /// or false.
    /// </summary>
    public Patient                          patient;
    public string                           mapIdOverride;
    public TranspositionInventoryState      transpositionInventoryState;
    /// <summary>
    /// Maps each entity name to every xp amount it granted, one entry per AddEntityXp call.
    /// totalEntityXp is the sum of them all.
    /// </summary>
    public Dictionary<string, List<int>>    entityXpDict;
    public int                              totalEntityXp;
    public int                              currentResAwarenessCost;
    public float                            currentProwess;
    public int                              hitProwessThresholds; // Number of times the threshold has been passed.
    public Dictionary<string, int>          accomplishedStunts;
    public float                            reputationGainMultiplier;
    public float                            reputationLossMultiplier;
    public float                            currencyMultiplier;
    public float                            xpMultiplier;
    public float                            enemyDropRate;
    public float                            bossDropRate;
    public int                              rewardChoiceBonus;
    public List<int>                        damageDealtThisTurn;
    public List<int>                        averageDamageDealtEachTurn;
    public long                             damageTakenSinceTranspoStart;
    public long                             damageTakenSinceRoomStart;
    public int                              skillUsedSinceRoomStart;
    public int                              bossDamageInstanceCount;
    public bool                             eirisDealtDamage;
    public bool                             summonsDealtDamage;

    public int[]                            exploredDepths;
    public int                              durationInSeconds;
    public int                              bossCombatDurationInTurns;
    public int                              awarenessSpent;

    public bool                             success;
    public bool                             abandoned;
    public bool                             failureAfterReload;

    public bool                             simulator;
    public bool                             isSimulatorLimitless;

    public bool                             isMainObjectiveComplete;
    public bool                             markRestoredAPThisTurn;

    /// <summary>
    /// Accumulates elapsed time across Start and Stop pairs, since Stopwatch.Start resumes without
    /// resetting.
    /// </summary>
    private Stopwatch                       stopwatch;

    public TranspositionData()
    {
        transpositionInventoryState = new TranspositionInventoryState();
        entityXpDict = new Dictionary<string, List<int>>();
        accomplishedStunts = new Dictionary<string, int>();
        reputationGainMultiplier = 1.0f;
        // Losses start at half weight, while gains and the other multipliers start at 1.
        reputationLossMultiplier = 0.5f;
        currencyMultiplier = 1.0f;
        xpMultiplier = 1.0f;
        rewardChoiceBonus = 0;
        enemyDropRate = BASE_ENEMY_DROP_RATE;
        bossDropRate = BASE_BOSS_DROP_RATE;
        damageDealtThisTurn = new List<int>();
        averageDamageDealtEachTurn = new List<int>();
        damageTakenSinceTranspoStart = 0;
        damageTakenSinceRoomStart = 0;
        skillUsedSinceRoomStart = 0;
        bossCombatDurationInTurns = 0;
        bossDamageInstanceCount = 0;
        isMainObjectiveComplete = false;
        simulator = false;
        isSimulatorLimitless = false;
        failureAfterReload = false;
        awarenessSpent = 0;
        eirisDealtDamage = false;
        summonsDealtDamage = false;
        exploredDepths = new int[3];
        
        stopwatch = new Stopwatch();
    }

    public void AddEntityXp(string entityName, int xp)
    {
        // AddEntityXp("a", 10), then ("a", 5), then ("b", 3) leaves a with [10, 5], b with [3] and
        // totalEntityXp at 18.
        if (entityXpDict.ContainsKey(entityName))
        {
            entityXpDict[entityName].Add(xp);
        }
        else
        {
            entityXpDict.Add(entityName, new List<int> { xp });
        }
        totalEntityXp += xp;
    }

    public void StartTranspositionTimer()
    {
        stopwatch.Start();
    }

    public void StopTranspositionTimer()
    {
        stopwatch.Stop();
        // Stores whole seconds, truncated, so 90.9 s elapsed becomes 90. durationInSeconds changes
        // only here, not while the timer runs.
        durationInSeconds = (int)stopwatch.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// True only when both the simulator and limitless flags are set.
    /// </summary>
    public bool IsSimulatorLimitless() { return simulator && isSimulatorLimitless; }
}
