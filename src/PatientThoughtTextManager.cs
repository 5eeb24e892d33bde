/*
 * Spawns floating thought texts on a timer, taking each one from a pool of TextMeshPro instances.
 * Start fills the pool, but Update does nothing until Initialize supplies the game data and the
 * base text list. Each frame counts down the active thoughts and releases an expired one, then
 * counts down the spawn cooldown. A frenzy temporarily swaps in another text list and cooldown
 * range. Each spawn picks a point a few tiles outside one side of the isometric grid, and
 * PatientThought tweens the text from there toward the grid center, scaling it up and then fading
 * it out.
 */
using DG.Tweening;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Patterns;

public class PatientThoughtTextManager : ObjectPool<PatientThought>, IObserver
{
    [Header("Values")]
    [SerializeField] private float _thoughtDuration = 8.0f;
    /// <summary>
    /// Scale reached at the end of a thought's life, starting from zero. It is negated when the
    /// corruption level is above zero.
    /// </summary>
    [SerializeField] private float _targetScale = 0.01f;
    [SerializeField] private Ease _posEase = Ease.Linear;
    [SerializeField] private Ease _scaleEase = Ease.Linear;
    [SerializeField] private Ease _alphaEase = Ease.Linear;

    /// <summary>
    /// Seconds between passive thoughts, picked at random between x and y after each spawn.
    /// </summary>
    [SerializeField] private Vector2 _passiveThoughtCooldownRange = new Vector2(3, 20);
    /// <summary>
    /// Tile distances used when choosing a spawn point beyond a grid edge. The minimum is the gap
    /// from the edge, and the maximum is the extra span beyond that gap.
    /// </summary>
    [SerializeField] private int _maximumTileOffset = 3;
    [SerializeField] private int _minimumTileOffset = 3;

    [Header("Dependencies")]
    [SerializeField] private Transform _textParent;
    [SerializeField] private GameObject _template;

    /// <summary>
    /// Starts at 0, so the first thought spawns on the first Update after Initialize.
    /// </summary>
    private float _currentPassiveThoughtCooldown = 0;
    private GameDataDatabase _gameDataDb;
    private List<string> _baseTextList;
    private Vector2 _cooldownRangeOverride;
    private List<string> _listOverride;

    /// <summary>
    /// While this is above zero, spawns use _listOverride and _cooldownRangeOverride instead of the
    /// base values.
    /// </summary>
    private float _remainingOverrideDuration;

    private int _corruptionLevel = 0;
    private bool _initialized = false;

    private void Start()
    {
        InitializePool(30);
    }

    private void Update()
    {
        if (!_initialized)
            return;

        // The loop stops after releasing the first expired thought, so at most one thought is
        // released per frame. Entries whose duration is already at or below zero are skipped.
        for (int i = 0; i < _usedInstanceCount; i++)
        {
            var instance = _usedInstances[i];
            if (instance.IsUsed && instance.currentDuration > 0)
            {
                instance.currentDuration -= Time.deltaTime;
                if (instance.currentDuration <= 0)
                {
                    ReleaseInstance(instance);
                    break;
                }
            }
        }

        _currentPassiveThoughtCooldown -= Time.deltaTime;

        if (_remainingOverrideDuration > 0)
            _remainingOverrideDuration -= Time.deltaTime;

        // When the cooldown runs out, whether the frenzy is still running decides both the text
        // list and the range for the next wait.
        if (_currentPassiveThoughtCooldown <= 0)
        {
            if (_remainingOverrideDuration <= 0)
            {
                _currentPassiveThoughtCooldown = Random.Range(_passiveThoughtCooldownRange.x, _passiveThoughtCooldownRange.y);
                SpawnPassiveThought(_baseTextList);
            }
            else
            {
                _currentPassiveThoughtCooldown = Random.Range(_cooldownRangeOverride.x, _cooldownRangeOverride.y);
                SpawnPassiveThought(_listOverride);
            }
        }
    }

    /// <summary>
    /// Pool hook: hides the text and kills its tweens.
    /// </summary>
    protected override void ReleaseInstanceInternal(PatientThought instance)
    {
        instance.HideThought();
    }

    protected override PatientThought CreateNewInstanceInternal()
    {
        // Each instance is a copy of _template placed under _textParent. The template is expected
        // to carry a TextMeshProUGUI.
        return new PatientThought(Instantiate(_template, _textParent).GetComponent<TMPro.TextMeshProUGUI>());
    }

    public void Initialize(GameDataDatabase gameDataDb)
    {
        _gameDataDb = gameDataDb;
        // The base list is fetched once here and serves as the fallback whenever no frenzy is
        // running.
        _baseTextList = gameDataDb.GetPatientThoughtTextList("base").thoughtTexts;
        _initialized = true;
    }

    public void SetCorruptionLevel(int corruptionLevel)
    {
        _corruptionLevel = corruptionLevel;
    }

    /// <summary>
    /// A null or empty listId falls back to the base list. Resetting the cooldown to zero makes the
    /// first frenzy thought spawn on the next Update.
    /// </summary>
    public void StartThoughtFrenzy(string listId, float duration, Vector2 cooldownRangeOverride)
    {
        if (string.IsNullOrEmpty(listId))
            listId = "base";

        _listOverride = _gameDataDb.GetPatientThoughtTextList(listId).thoughtTexts;
        _remainingOverrideDuration = duration;
        _cooldownRangeOverride = cooldownRangeOverride;
        _currentPassiveThoughtCooldown = 0;
    }

    /// <summary>
    /// Changes only the base range; a running frenzy keeps its own range.
    /// </summary>
    public void OverrideThoughtCooldownRange(Vector2 newRange)
    {
        _passiveThoughtCooldownRange = newRange;
    }

    private void SpawnPassiveThought(List<string> list)
    {
        var instance = GetInstance();

        // The integer Random.Range excludes its maximum, so the index runs from 0 to Count - 1.
        // The list must not be empty.
        string text = list[Random.Range(0, list.Count)];
        Vector2 spawnPos = Vector2.zero;

        // Side 0 lies past the far x edge, 1 past the far y edge, 2 before x = 0 and 3 before y =
        // 0; the other coordinate is random along the grid. With both offsets at 3, sides 2 and 3
        // draw that coordinate from -6 to -3.
        var side = Random.Range(0, 4);
        var width = IsometricWorldManager.Instance.GridWidth;
        var height = IsometricWorldManager.Instance.GridHeight;
        var finalPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(width * 0.5f, height * 0.5f);
        switch (side)
        {
            case 0:
                spawnPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(Random.Range(width + _minimumTileOffset, width + _minimumTileOffset + _maximumTileOffset), Random.Range(0, height));
                break;
            case 1:
                spawnPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(Random.Range(0, width), Random.Range(height + _minimumTileOffset, height + _minimumTileOffset + _maximumTileOffset));
                break;
            case 2:
                spawnPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(Random.Range(-_maximumTileOffset - _minimumTileOffset, -_minimumTileOffset + 1), Random.Range(0, height));
                break;
            case 3:
                spawnPos = IsometricWorldManager.Instance.CoordinatesToIsometricPos(Random.Range(0, width), Random.Range(-_maximumTileOffset - _minimumTileOffset, -_minimumTileOffset + 1));
                break;
        }

        // The spawn point is passed as the origin and the center as the final position, so
        // thoughts start off-grid and drift inward.
        instance.SpawnThought(text, spawnPos, finalPos, _thoughtDuration, _targetScale, _posEase, _scaleEase, _alphaEase, _corruptionLevel);
    }

    /// <summary>
    /// The "Eiris final death" tag releases every thought at once; other tags are ignored.
    /// </summary>
    public void ReceiveNotification(string tag, object subject)
    {
        switch(tag)
        {
            case "Eiris final death":
                ReleaseAll();
                break;
        }
    }
}

public class PatientThoughtTextList : IGameData
{
    public string Id { get; set; }
    public List<string> thoughtTexts;

    /// <summary>
    /// Copies the strings into a new list, and a null list becomes an empty one.
    /// </summary>
    public IGameData Clone()
    {
        List<string> l = new List<string>();
        if (thoughtTexts != null)
        {
            foreach (var i in thoughtTexts)
            {
                l.Add(i);
            }
        }
        return new PatientThoughtTextList(Id, l);
    }

    /// <summary>
    /// Used by Newtonsoft when deserializing; the parameter names match the property and field they
    /// fill.
    /// </summary>
    [JsonConstructor]
    public PatientThoughtTextList(string Id, List<string> thoughtTexts)
    {
        this.Id = Id;
        this.thoughtTexts = thoughtTexts;
    }

    public PatientThoughtTextList()
    {
        Id = "";
        thoughtTexts = new List<string>();
    }
}

public class PatientThought
{
    RectTransform _rt;
    TMPro.TextMeshProUGUI _tm;
    /// <summary>
    /// Counted down by the manager's Update, which releases the thought once it reaches zero or
    /// below.
    /// </summary>
    public float currentDuration;

    /// <summary>
    /// Holds the tweens started for the current thought, so HideThought can stop them early.
    /// </summary>
    List<Tween> _tweens;

    public bool IsUsed { get; private set; }

    public PatientThought(TMPro.TextMeshProUGUI tm)
    {
        _tm = tm;
        _rt = tm.rectTransform;
        IsUsed = false;
        _tweens = new List<Tween>();
        _rt.gameObject.SetActive(false);
    }

    public PatientThought()
    {
    }

    public void SpawnThought(string text, Vector2 originPos, Vector2 finalPos, float duration, float targetScale, Ease posEase, Ease scaleEase, Ease alphaEase, int corruptionLevel)
    {
        IsUsed = true;
        currentDuration = duration;
        // The given text is passed through LocUtility before being shown.
        _tm.text = LocUtility.Instance.GetLocStringText(text);
        _rt.localScale = Vector3.zero;

        // A negative scale mirrors the text while the corruption level is above zero.
        if (corruptionLevel > 0)
            targetScale *= -1;

        // Alpha is reset to 1, because a previous use of this instance may have faded it to 0.
        Color newColor = _tm.color;
        newColor.a = 1.0f;
        _tm.color = newColor;
        _rt.gameObject.SetActive(true);
        _rt.position = originPos;
        // The fade starts only when the movement finishes, and is added to _tweens at that point.
        // A thought hidden earlier never gets a fade tween.
        var t1 = _rt.DOMove(finalPos, duration * 0.5f).SetEase(posEase).OnComplete(() =>
         {
             _tweens.Add(_tm.DOFade(0, duration * 0.5f).SetEase(alphaEase));
         });
        // Scaling runs over the full duration, alongside the movement.
        var t2 = _rt.DOScale(targetScale, duration).SetEase(scaleEase);
        _tweens.Add(t1);
        _tweens.Add(t2);
    }

    public void HideThought()
    {
        IsUsed = false;
        _rt.gameObject.SetActive(false);
        foreach (var tween in _tweens)
        {
            // The IsActive check skips tweens that have already completed and been killed.
            if (tween.IsActive())
                tween.Kill();
        }

        // Clearing the list makes the instance ready for its next SpawnThought.
        _tweens.Clear();
    }
}
