/*
 * Carries the outcome of a neural shaping attempt and shows a confirmation popup for it. A result
 * bundles the warnings, the resulting skill data and four integer modifiers, and its success flag
 * depends only on whether any warning is marked as an error. The popup shows a skill name and
 * warning text and locks the header. Disable hides it and releases that lock, so the header stays
 * locked until Disable runs.
 */
using BrewedInk.PrefabReference;
using NaughtyAttributes;
using Pixelplacement;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;

public class NeuralShapingResult
{
    public bool success;
    public List<NeuralShapingWarning> warnings;
    public SkillData resultingSkillData;

    public int cooldownMod;
    public int apCostMod;
    public int rangeMod;
    public int disciplineMod;
    public NeuralShapingResult(List<NeuralShapingWarning> warnings, SkillData resultingSkillData, int cooldownMod, int apCostMod, int rangeMod, int disciplineMod)
    {
        this.warnings = warnings;
        // Success holds unless some warning has isError set. A null or empty list counts as
        // success, and so does a list holding only warnings whose isError is false.
        success = warnings == null || warnings.Count == 0 || warnings.Find(x => x.isError) == null;
        this.resultingSkillData = resultingSkillData;
        this.cooldownMod = cooldownMod;
        this.apCostMod = apCostMod;
        this.rangeMod = rangeMod;
        this.disciplineMod = disciplineMod;
    }
    /// <summary>
    /// This constructor always reports failure, whatever warnings are passed, and leaves all four
    /// modifiers at zero.
    /// </summary>
    public NeuralShapingResult(List<NeuralShapingWarning> warnings)
    {
        this.warnings = warnings;
        success = false;
        resultingSkillData = null;
    }
}

public class NeuralShapingWarning
{
    public enum Type
    {
        ERROR_SYNAPSE_NUMBER,
        ERROR_BELOW_MINIMUM_AWARENESS,
        ERROR_MULTIPLE_MOVEMENT_TAGS,
        ERROR_MULTIPLE_IDENTICAL_EFFECTS,
        ERROR_ZERO_RANGE_MOVEMENT,
        ERROR_ZERO_RANGE_SUMMON,
        ERROR_PUSH_AND_PULL,
        ERROR_MOVEMENT_AND_PUSH_PULL,
        ERROR_POSITION_SWAP_AOE,
        ERROR_SUMMON_MOVEMENT,
        ERROR_SUMMON_INCOMPATIBLE_EFFECT,
        ERROR_SUMMON_SUMMON,
        WARNING_FORM_AND_EFFECT_TARGET_MISMATCH,
        WARNING_ONE_RANGE_MOVEMENT,
        WARNING_SINGLE_TARGET_MULTIPLE_TARGET_TYPES,
        WARNING_MULTIPLE_DAMAGE_NERF,
        WARNING_ABOVE_MAX_DISC,
        WARNING_ABOVE_CUR_DISC,
        WARNING_MIN_CD,
        ERROR_ZERO_RANGE_PUSH_PULL,
        ERROR_SYNAPSE_NOT_RECOGNIZED,
        RESIZED,
        NONE
    }

    /// <summary>
    /// This flag is passed in separately rather than derived from type, so only this flag decides
    /// whether the result fails, whatever the type's name says.
    /// </summary>
    public bool isError;
    public Type type;
    public NeuralShapingWarning(bool isError, Type type)
    {
        this.isError = isError;
        this.type = type;
    }
}

public class NeuralShapingConfirmationPopup : MonoBehaviour
{
    [SerializeField] private GameObject _parentGO;
    [SerializeField] private TextMeshProUGUI _skillName;
    [SerializeField] private TextMeshProUGUI _warningText;
    [SerializeField] private MenuHeader _header;
    [SerializeField] private NeuralShapingSubMenu _neuralShapingMenu;

    public void Display (string skillName, string warning)
    {
        _skillName.text = skillName;
        _parentGO.SetActive(true);
        // An empty or null warning clears the warning text, so no earlier warning stays on screen.
        if (!string.IsNullOrEmpty(warning))
        {
            _warningText.text = warning;
        }
        else
        {
            _warningText.text = string.Empty;
        }
        // The header stays locked while the popup is open. Disable is the only place here that
        // unlocks it.
        _header.SetHeaderLock(true);
    }

    public void Disable()
    {
        _parentGO.SetActive(false);
        _header.SetHeaderLock(false);
    }
}
