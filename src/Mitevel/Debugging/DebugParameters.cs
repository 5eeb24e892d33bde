/*
 * Holds the game's debug switches in one scene singleton that also runs in edit mode. Some flags
 * are plain properties on the instance, while others read and write fields of the assigned
 * scriptable object, so those need _debugParametersSO set before use. Other code reads them
 * through Instance, for example the line-of-sight and push/pull checks in TileReader.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Patterns;

namespace Mitevel.Debugging
{
    [ExecuteInEditMode]
    public class DebugParameters : Singleton<DebugParameters>
    {
        public bool SeeThroughEnabled { get; set; } = true;
        public bool BloodVFXEnabled { get; set; } = true;
        public List<string> BloodVFXExclusionList = new List<string>{
        "Bleed","Fracture","Bleed on hit","Destructible corpse explosion","On death bleed","On death fracture","Blood burst pain", "Blood burst fear", "Blood burst grief", "Blood burst pure"
        };

        [SerializeField]
        public DebugParametersScriptableObject _debugParametersSO;

        protected DebugParameters() { }

        public bool DebugMode { get => _debugParametersSO.debugMode; set => _debugParametersSO.debugMode = value; }
        public bool GodMode { get; set; }
        public bool IgnoreMaintenance { get; set; }
        public bool LimitlessMode { get; set; }
        public bool InfiniteDiscipline { get; set; }
        public bool PushPullFullBlocking { get; set; }
        public bool FullLogs { get => _debugParametersSO.fullLogs; set => _debugParametersSO.fullLogs = value; }

        /// <summary>
        /// True only when blood VFX are switched off and the name exactly matches an entry of the
        /// exclusion list; with blood VFX on, nothing is excluded.
        /// </summary>
        public bool ShouldExcludeVFX(string name)
        {
            return !BloodVFXEnabled && BloodVFXExclusionList.Contains(name);
        }
        public bool IncludeDebugData => _debugParametersSO.includeDebugData;
        public bool DisableReinforcements { get => _debugParametersSO.disableReinforcements; set => _debugParametersSO.disableReinforcements = value; }
        public bool CommitmentDisabled => _debugParametersSO.disableCommitment;
        public bool PatientManifestationEnabled => _debugParametersSO.enablePatientManifestation;
        /// <summary>
        /// Line of sight can only be turned off in debug mode: with debugMode false this is always
        /// true, whatever enableLineOfSight holds.
        /// </summary>
        public bool EnableLineOfSight => _debugParametersSO.enableLineOfSight || !_debugParametersSO.debugMode;
        /// <summary>
        /// Tooltips are hidden only when both the hide flag and debug mode are on.
        /// </summary>
        public bool HideEntityTooltip => _debugParametersSO.hideEntityTooltip && _debugParametersSO.debugMode;
    }
}
