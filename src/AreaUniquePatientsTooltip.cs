/*
 * Fills an area's unique-patient tooltip using a fixed set of pre-built rows. Initialize wraps
 * each child of the rows parent in a UniquePatientTooltipDisplay, so it must run before
 * UpdateArea. UpdateArea hides every row, then fills rows in order: patients currently in the
 * area, then available ones not present, then unavailable ones with their first unmet unlock
 * condition. Whether a patient has been met decides if the real name is shown and how the portrait
 * is tinted.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Patterns;

public class AreaUniquePatientsTooltip : MonoBehaviour
{
	[SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;
	[SerializeField] private PatientsScriptableObject _patientsSo;

	[SerializeField] private Transform _patientDisplaysParent;
	private GameDataDatabase _gameDataDb;
	private GameState _gameState;
	private PatientsMenu _patientsMenu;

	/// <summary>
	/// Rows in child order; one running index in UpdateArea walks this list across all three
	/// patient groups.
	/// </summary>
	private List<UniquePatientTooltipDisplay> _uniquePatientTooltipDisplays;
	public void Initialize(GameDataDatabase gameDataDb, GameState gameState, PatientsMenu patientsMenu)
	{
		_gameDataDb = gameDataDb;
		_gameState = gameState;
		_patientsMenu = patientsMenu;
		_uniquePatientTooltipDisplays = new List<UniquePatientTooltipDisplay>();
		// The row count is fixed to the children present when Initialize runs; children added
		// later are never wrapped.
		for (int i = 0; i < _patientDisplaysParent.childCount; i++)
		{
			_uniquePatientTooltipDisplays.Add(new UniquePatientTooltipDisplay(_patientDisplaysParent.GetChild(i).gameObject));
		}
	}

	public void UpdateArea(string areaId)
	{
		AreaState areaState = _gameState.hubState.areaStates[areaId];
		
		// Hide all
		foreach (UniquePatientTooltipDisplay uniquePatientDisplay in _uniquePatientTooltipDisplays)
		{
			// Hiding first keeps rows left over from an area with more patients from staying
			// visible.
			uniquePatientDisplay.Hide();
		}

		// Show current unique patients
		int i = 0;
		// The index i carries over between the three loops, so the groups stack one after another;
		// with 2 current and 1 available patient, unavailable patients start at index 3.
		foreach (string patientKey in areaState.currentUniquePatients.Keys)
		{
			var patient = _gameDataDb.GetPatientInstance(patientKey);
			CurrentPatientState patientState = areaState.currentUniquePatients[patientKey];
			// Met status is looked up by the patient's Name, not by the area's patient key.
			bool hasMet = _gameState.progressionState.uniquePatientsMet.Contains(patient.Name);

			// Get text
			string displayedName = hasMet ? LocUtility.Instance.GetLocStringText(patient.Name) : LocUtility.Instance.GetLocStringText("uniquePatientTooltip_unknown");
			// A non-negative remainingDays marks a temporary visit, so 0 still shows the temporary
			// text with "0"; a negative value means the patient is always present.
			if (patientState.remainingDays >= 0)
			{
				string text = LocUtility.Instance.GetLocStringText("uniquePatientTooltip_temporaryPresent").Replace("{displayedPatientName}", displayedName).Replace("{remainingDays}", patientState.remainingDays.ToString());
				// Unmet patients get their portrait tinted black, while met ones keep the sprite's
				// own colors under white.
				_uniquePatientTooltipDisplays[i].Display(_patientsSo.GetUniquePatientGraphics(patientKey).portrait, text, hasMet ? Color.white : Color.black, _uiGraphicsSo.chargedInstant);
			}
			else
			{
				string text = LocUtility.Instance.GetLocStringText("uniquePatientTooltip_alwaysPresent").Replace("{displayedPatientName}", displayedName);
				_uniquePatientTooltipDisplays[i].Display(_patientsSo.GetUniquePatientGraphics(patientKey).portrait, text, hasMet ? Color.white : Color.black, _uiGraphicsSo.chargedInstant);
			}
			i++;
		}

		// Show available unique patients
		foreach(string uniquePatientKey in areaState.availableUniquePatients.Keys)
		{
			// Available patients who are already present were shown in the first group, so they
			// are skipped here to avoid listing them twice.
			if(!areaState.currentUniquePatients.ContainsKey(uniquePatientKey))
			{
				var patient = _gameDataDb.GetPatientInstance(uniquePatientKey);
				bool hasMet = _gameState.progressionState.uniquePatientsMet.Contains(patient.Name);
				string displayedName = hasMet ? LocUtility.Instance.GetLocStringText(patient.Name) : LocUtility.Instance.GetLocStringText("uniquePatientTooltip_unknown");
				string notPresentText = LocUtility.Instance.GetLocStringText("uniquePatientTooltip_notPresent").Replace("{displayedPatientName}", displayedName);
				// Light blue text sets not-present patients apart from present ones, which use
				// chargedInstant.
				_uniquePatientTooltipDisplays[i].Display(_patientsSo.GetUniquePatientGraphics(uniquePatientKey).portrait, notPresentText, hasMet ? Color.white : Color.black,  _uiGraphicsSo.lightBlue);
				i++;
			}
		}

		// Show unavailable patients
		foreach (string unavailableUniquePatientKey in areaState.unavailableUniquePatients)
		{
			var patient = _gameDataDb.GetPatientInstance(unavailableUniquePatientKey);
			// Unavailable patients always show the unknown name, whether met or not, followed by
			// the reason they are locked.
			string text = LocUtility.Instance.GetLocStringText("uniquePatientTooltip_unknown") + " - " +GetPatientUnlockConditionString(patient);
			_uniquePatientTooltipDisplays[i].Display(_patientsSo.GetUniquePatientGraphics(unavailableUniquePatientKey).portrait, text, Color.black, _uiGraphicsSo.labelGrey);
			i++;
		}
	}

	/// <summary>
	/// Returns text for the first unlock condition that CheckPatientUnlockCondition reports as
	/// unmet, in list order; gives "???" when every condition passes or the list is empty.
	/// </summary>
	private string GetPatientUnlockConditionString(Patient patient)
	{
		foreach (PatientUnlockCondition condition in patient.UnlockConditions)
		{
			bool isUnlockConditionProccessed = _patientsMenu.CheckPatientUnlockCondition(condition);
			if (!isUnlockConditionProccessed)
			{
				switch (condition.type)
				{
					case PatientUnlockCondition.PatientUnlockConditionType.patientComplete:
						return LocUtility.Instance.GetLocStringText("patientUnlockConditionType_patientComplete");
					case PatientUnlockCondition.PatientUnlockConditionType.eventComplete:
						return LocUtility.Instance.GetLocStringText("patientUnlockConditionType_eventComplete");
					case PatientUnlockCondition.PatientUnlockConditionType.areaReputation:
						// For reputation conditions, stringValue is the area key and intValue is
						// cast to ReputationLevel for the label.
						Area currentArea = _gameState.areaMap.Areas[condition.stringValue];
						return LocUtility.Instance.GetLocStringText("patientUnlockConditionType_areaReputation").Replace("{area}", LocUtility.Instance.GetLocStringText(DescriptionParser.GetNameLocKeyFromArea(currentArea.Name))).Replace("{reputation}", DescriptionParser.GetReputationStateLabel((ReputationLevel)condition.intValue));
					case PatientUnlockCondition.PatientUnlockConditionType.areaEventInProgress:
						return LocUtility.Instance.GetLocStringText("patientUnlockConditionType_areaEventInProgress");
					case PatientUnlockCondition.PatientUnlockConditionType.engineeringPerkUnlocked:
						return LocUtility.Instance.GetLocStringText("patientUnlockConditionType_engineeringPerkUnlocked");
					default:
						return "Error, unknown type";
				} 
			}
		}
		return "???";
	}
}

/// <summary>
/// Wraps one tooltip row GameObject with its portrait Image and text.
/// </summary>
public class UniquePatientTooltipDisplay
{
	private GameObject _go;
	private Image _portrait;
	private TextMeshProUGUI _text;

	/// <summary>
	/// portraitColor tints the portrait Image, then the row is activated.
	/// </summary>
	public void Display(Sprite portrait, string text, Color portraitColor, Color textColor)
	{
		_portrait.sprite = portrait;
		_portrait.color = portraitColor;
		_text.text = text;
		_text.color = textColor;
		_go.SetActive(true);
	}

	public void Hide()
	{
		_go.SetActive(false);
	}

	/// <summary>
	/// Expects a child named "Icon" carrying an Image; GetComponentInChildren takes the first
	/// TextMeshProUGUI on the object or below it.
	/// </summary>
	public UniquePatientTooltipDisplay(GameObject go)
	{
		_go = go;
		_portrait = go.transform.Find("Icon").GetComponent<Image>();
		_text = go.GetComponentInChildren<TextMeshProUGUI>();
	}
}
