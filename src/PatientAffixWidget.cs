/*
 * Shows a bulleted list of the current patient's affix descriptions. The graphic is hidden when
 * the game state isn't ready, when there are no affixes, or when no affix yields any text.
 */
using TMPro;
using UnityEngine;
using Mitevel.Patterns;

public class PatientAffixWidget : Widget
{
    private GameState _gameState;
    private GameDataDatabase _gameDataDb;

    private TextMeshProUGUI _textMesh;

    public PatientAffixWidget(GameState gameState, GameDataDatabase gameDataDb)
    {
        _gameState = gameState;
        _gameDataDb = gameDataDb;
    }

    public override void Initialize(RectTransform graphicTransform)
    {
        this.graphicTransform = graphicTransform;
        _textMesh = graphicTransform.GetComponentInChildren<TextMeshProUGUI>();
        // The checks short-circuit left to right, so each later member is read only after the
        // earlier ones are known to be present.
        if (!_gameState.isInitialized || _gameState.transpositionData == null || _gameState.transpositionData.patient.Affixes == null || _gameState.transpositionData.patient.Affixes.Count == 0)
        {
            graphicTransform.gameObject.SetActive(false);
            return;
        }

        // Look at patient's affixes along with loc short description
        string finalString = "";
        foreach (string affixId in _gameState.transpositionData.patient.Affixes.Keys)
        {
            PatientAffixData patientAffixData = _gameDataDb.GetPatientAffixInstance(affixId);

            // Add single affix from localization
            if (!string.IsNullOrEmpty(LocUtility.Instance.GetLocStringText($"patientAffixTranspoDesc_{patientAffixData.Id}")))
            {
                // Each affix adds one line, so affixes A and B give "- A", a newline, "- B" and
                // another newline.
                finalString += "- " + LocUtility.Instance.GetLocStringText($"patientAffixTranspoDesc_{patientAffixData.Id}") + "\n";
            }
            // No localization string - use room affix description instead.
            else if (patientAffixData.affixType == PatientAffixData.PatientAffixType.allRoomsHaveAffix)
            {
                // For this affix type, the value stored under "affixId" at tier T0 is read as the
                // id of a room affix.
                RoomAffixData roomAffixData = _gameDataDb.GetRoomAffixInstance((string)patientAffixData.GetAffixValue("affixId", Tier.T0).value);
                finalString += "- " + roomAffixData.description + "\n";
            }
        }
        if (string.IsNullOrEmpty(finalString))
        {
            graphicTransform.gameObject.SetActive(false);
            return;
        }
        _textMesh.text = finalString;

        ToggleDisplay(true);
    }

    public override void ToggleDisplay(bool isOn)
    {
        graphicTransform.gameObject.SetActive(isOn);
    }

    public override void DestroyWidget()
    {
    }
}
