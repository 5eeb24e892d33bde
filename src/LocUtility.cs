/*
 * Wraps the Unity Localization package around one default string table and one global variable
 * group. Awake selects the locale whose identifier is en, fetches the default table for it and
 * registers patient-name builders for en and fr. Most readers return empty text or null until that
 * table is set. The update methods change a LocalizeStringEvent's StringReference by setting local
 * variables, appending dictionary arguments or swapping the entry key, while
 * GetLocStringTextWithInput fills input placeholders from the Inputs group.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.SmartFormat.PersistentVariables;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

public class LocUtility : Mitevel.Patterns.Singleton<LocUtility>
{
    /// <summary>
    /// Keys into _variableGroups; a member added here also needs an entry in Awake, otherwise
    /// lookups for it throw KeyNotFoundException.
    /// </summary>
    public enum VariableGroups
    {
        Inputs
    }


    #region Inspector Variables

    [SerializeField] private TableReference _defaultTableRef;
    [SerializeField] private VariablesGroupAsset _variableGroupInputs = null;

    #endregion

    private StringTable _defaultTable = null;
    private Dictionary<VariableGroups, VariablesGroupAsset> _variableGroups = null;
    /// <summary>
    /// Keyed by locale code; GetLocStringText(Patient) falls back to the English builder for any
    /// code not found here.
    /// </summary>
    private Dictionary<string, System.Func<Patient, string>> _patientNameGenerationProcedureByLocale = new Dictionary<string, System.Func<Patient, string>>();


    private void Awake()
    {
        // FirstOrDefault yields null when no available locale has identifier en, and the selected
        // locale is then set to null.
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales.Where(x => x.Identifier == "en").FirstOrDefault();
        _defaultTable = LocalizationSettings.StringDatabase.GetTable(_defaultTableRef, LocalizationSettings.SelectedLocale);
        _variableGroups = new Dictionary<VariableGroups, VariablesGroupAsset> { { VariableGroups.Inputs, _variableGroupInputs } };

        _patientNameGenerationProcedureByLocale.Add("en", GeneratePatientName);
        _patientNameGenerationProcedureByLocale.Add("fr", GeneratePatientNameFR);
    }


    #region Local Methods

    /// <summary>
    /// French puts the subject first and the adjective after it. Like the English builder, an empty
    /// adjective text is left as is, and the subject is looked up in the table.
    /// </summary>
    private string GeneratePatientNameFR(Patient patient)
    {
        string adjective = GetLocStringText(patient.GenNameAdjective);
        if (!string.IsNullOrEmpty(adjective))
        {
            adjective = adjective.First().ToString().ToUpper() + adjective.Substring(1);
        }
        return GetLocStringText(patient.GenNameSubject) + " " + adjective;
    }

    private string GeneratePatientName(Patient patient)
    {
        string adjective = GetLocStringText(patient.GenNameAdjective);
        if (!string.IsNullOrEmpty(adjective))
        {
            adjective = adjective.First().ToString().ToUpper() + adjective.Substring(1);
        }

        string subject = GetLocStringText(patient.GenNameSubject);
        // Example: 'tired' and 'man' give 'Tired man'; an empty adjective leaves a leading space,
        // giving ' Man'.
        return adjective + " " + subject;
    }


    private IEnumerator AwakeAsync()
    {
        // Only starts the load and then ends at once; _defaultTable is replaced later, by the
        // Completed handler.
        Debug.Log("Localization AwakeAsync with locale " + LocalizationSettings.SelectedLocale?.name + " start at " + Time.time);
        AsyncOperationHandle<StringTable> waitForTableLoad = LocalizationSettings.StringDatabase.GetTableAsync(_defaultTableRef, LocalizationSettings.SelectedLocale);
        waitForTableLoad.Completed += InitializeDefaultLocTable;
        yield break;
    }

    private void InitializeDefaultLocTable(AsyncOperationHandle<StringTable> asyncOp)
    {
        WLog.Log("Localization _defaultTable initialized at time " + Time.time);
        _defaultTable = asyncOp.Result;
    }

    #endregion


    #region Manage Localized Strings

    public void UpdateLocVar<T>(LocalizeStringEvent locStrEvent, string variableName, T value)
    {
        LocalizedString locString = locStrEvent.StringReference;
        if (locString == null)
        {
            return;
        }

        UpdateLocStringVarInternal(locString, variableName, value);
    }

    private void UpdateLocStringVarInternal<T>(LocalizedString locString, string variableName, T value)
    {
        IVariable variable = null;
        // The cast requires the existing variable to be a Variable<T> with the same T as the value
        // passed in.
        if (locString.TryGetValue(variableName, out variable))
        {
            (variable as Variable<T>).Value = value;
            return;
        }
        else
        {
            // Otherwise the value lives in a Dictionary<string, T> argument. Example: setting
            // 'count' to 3 appends {count: 3}, and setting it to 5 later finds that dictionary and
            // overwrites it. A different T, such as a float after an int, fails the type filter
            // and appends a second dictionary.
            var existing = locString.Arguments?.OfType<Dictionary<string, T>>().FirstOrDefault(d => d.ContainsKey(variableName));
            if (existing != null)
            {
                existing[variableName] = value;
                locString.RefreshString();
                return;
            }

            var arg = new Dictionary<string, T>() { { variableName, value } };
            if (locString.Arguments == null)
            {
                locString.Arguments = new List<object>();
            }
            locString.Arguments.Add(arg);

            locString.RefreshString();
        }
    }

    public void UpdateLocVarWithLocString(LocalizeStringEvent locStrEvent, string variableName, string locKey)
    {
        if (_defaultTable == null)
        {
            return;
        }

        // The nested LocalizedString becomes a local variable of the target, so its text comes
        // from the default table when the target is formatted.
        UpdateLocVarWithLocStringInternal(locStrEvent, variableName, new LocalizedString(_defaultTableRef, locKey));
    }

    private void UpdateLocVarWithLocStringInternal(LocalizeStringEvent locStrEvent, string variableName, LocalizedString value)
    {
        LocalizedString locString = locStrEvent.StringReference;
        if (locString == null)
        {
            return;
        }

        IVariable variable = null;
        if (locString.TryGetValue(variableName, out variable))
        {
            locString[variableName] = value;
        }
        else
        {
            locString.Add(variableName, value);
        }

        locStrEvent.RefreshString();
    }

    public void ClearLocVars(LocalizeStringEvent locStrEvent)
    {
        LocalizedString locString = locStrEvent.StringReference;
        if (locString == null)
        {
            return;
        }

        // Replacing the list drops every dictionary argument that UpdateLocVar appended; local
        // variables stored on the LocalizedString stay.
        locString.Arguments = new List<object>();
        locString.RefreshString();
    }

    public void UpdateLocKey(LocalizeStringEvent locStrEvent, string locKey, bool refreshString = false)
    {
        if ((string)_defaultTableRef == null)
        {
            return;
        }

        LocalizedString newLocString = new LocalizedString(_defaultTableRef, locKey);
        locStrEvent.StringReference = newLocString;
        if (refreshString)
        {
            locStrEvent.RefreshString();
            locStrEvent.StringReference.RefreshString();
        }
    }

    public void UpdateGlobalVariableValue<T>(VariableGroups group, string variableName, T value)
    {
        IVariable variable = null;
        // Indexing throws for a group with no entry; a missing variable only logs a warning.
        if (_variableGroups[group].TryGetValue(variableName, out variable))
        {
            (variable as Variable<T>).Value = value;
        }
        else
        {
            WLog.LogWarning("Request updating of non-existent global variable " + variableName + " from group " + group);
        }
    }

    public bool HasKey(string locKey)
    {
        // Unlike GetLocStringText, this does not check _defaultTable, so it must be called only
        // after the table is set.
        return _defaultTable.GetEntry(locKey) != null;
    }

    public string GetLocStringText(string locKey)
    {
        // An empty key, an unset table and a missing entry all give an empty string, so callers
        // cannot tell them apart.
        if (string.IsNullOrEmpty(locKey) || _defaultTable == null)
        {
            return "";
        }

        StringTableEntry locStringEntry = _defaultTable.GetEntry(locKey);
        return locStringEntry?.Value ?? "";
    }

    public string GetLocStringText(Patient patient)
    {
        // Unique patients store a table key in Name; the others get a generated name.
        if (patient.IsUnique)
        {
            return GetLocStringText(patient.Name);
        }
        else if (_patientNameGenerationProcedureByLocale.TryGetValue(LocalizationSettings.SelectedLocale.Identifier.Code, out var genProc))
        {
            return genProc(patient);
        }
        else
        {
            return GeneratePatientName(patient);
        }
    }

    public string GetLocStringTextWithInput(string key)
    {
        string locString = GetLocStringText(key);
        // Example: 'Press {inputs.jump}' gives inputTag '{inputs.jump}' and inputKey 'jump', after
        // Substring drops the eight characters of '{inputs.' and the closing brace. Replace then
        // swaps every copy of that tag. The loop returns partly filled text at the first key
        // missing from the group, and a tag with no closing brace makes the length negative, which
        // throws.
        while (locString.Contains("{inputs."))
        {
            int startingSeparator = locString.IndexOf("{inputs.");
            int endingSeparator = locString.IndexOf("}", startingSeparator);
            string inputTag = locString.Substring(startingSeparator, endingSeparator + 1 - startingSeparator);
            string inputKey = inputTag.Substring(8, inputTag.Length - 9);
            IVariable variable = null;
            if (_variableGroups[VariableGroups.Inputs].TryGetValue(inputKey, out variable))
            {
                Variable<string> stringVariable = variable as Variable<string>;
                locString = locString.Replace(inputTag, stringVariable.Value);
            }
            else
            {
                return locString;
            }
        }

        return locString;
    }

    public LocalizedString GetLocString(string locKey)
    {
        // This and GetDefaultTableRef test the loaded table, not the reference, so both return
        // null until _defaultTable is set.
        if (_defaultTable == null)
        {
            return null;
        }
        else
        {
            return new LocalizedString(_defaultTableRef, locKey);
        }
    }

    public TableReference GetDefaultTableRef()
    {
        if (_defaultTable == null)
        {
            return (string)null;
        }
        else
        {
            return _defaultTableRef;
        }
    }

    #endregion
}
