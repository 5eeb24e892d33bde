/*
 * Asset type, created from the Create menu, that stores boolean debug switches in three inspector
 * groups: debug data and logging, feature toggles, and presentation options.
 */
using Mitevel.Patterns;
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/Debug parameters")]
public class DebugParametersScriptableObject : ScriptableObject
{
    [Header("Debug data")]
    public bool debugMode;
    public bool fullLogs;
    public bool includeDebugData;

    [Header("Features")]
    public bool usePrototypeMenu;
    public bool disableReinforcements;
    public bool disableCommitment;
    public bool enablePatientManifestation;
    public bool enableLineOfSight;

    [Header("Other parameters")]
    public bool hideEntityTooltip;
    public bool showDialogueTextInstantly;
}
