/*
 * Keeps one HUD icon per action point in step with the player's attributes, and previews an aimed
 * action's cost on those icons. Initialize stores the parent transform, creates the list and then
 * calls Update, so it must run before any other call. Update reads the attributes and caches the
 * charged and available counts. UpdateRaycast relies on those cached counts. UpdateRaycast always
 * clears the previous preview through HideRaycast before it marks new instants.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Transposition;
using Action = Mitevel.Transposition.Action;

namespace Mitevel.Events
{
    /// <summary>
    /// The player's action points on the HUD: one instant per point of the maximum, laid out by
    /// the parent, in order charged, available, used, then unavailable. An action being aimed
    /// shows the instants it would spend.
    /// </summary>
    public class PlayerAPWidget : Widget
    {
        private TranspositionActor _player;
        private GameObject _instantTemplate;
        private UIGraphicsScriptableObject _uiGraphicsSo;

        /// <summary>
        /// Icons are appended as the parent's last child and removed from the end, so a list index
        /// matches the icon's place under the parent.
        /// </summary>
        private List<UIWidgetInstant> _instants;
        /// <summary>
        /// Cached by Update so UpdateRaycast can find the run of available icons without reading
        /// the attributes again; they stay stale until the next Update.
        /// </summary>
        private int _chargedInstants;
        private int _availableInstants;

        public PlayerAPWidget(TranspositionActor player, GameObject instantTemplate, UIGraphicsScriptableObject uiGraphicsSo)
        {
            Type = "Player instants widget";
            _player = player;
            _instantTemplate = instantTemplate;
            _uiGraphicsSo = uiGraphicsSo;
        }

        public override void Initialize(RectTransform graphicTransform)
        {
            this.graphicTransform = graphicTransform;
            // The list must exist before Update, which grows it to the maximum.
            _instants = new List<UIWidgetInstant>();

            Update();
            ToggleDisplay(true);
        }

        public override void ToggleDisplay(bool isOn)
        {
            isDisplayed = isOn;
            graphicTransform.gameObject.SetActive(isOn);
        }

        public void Toggle(bool combatState)
        {
            ToggleDisplay(combatState);
        }

        /// <summary>
        /// Reads the player's instants, adding or removing icons when the maximum changed.
        /// </summary>
        public void Update()
        {
            // The maximum of the available attribute alone sets the icon count; the other three
            // counts only choose states.
            int maxInstants = (int)_player.GetAttribute("Available instants").MaxValue;
            _chargedInstants = (int)_player.GetAttribute("Charged instants").CurrentValue;
            _availableInstants = (int)_player.GetAttribute("Available instants").CurrentValue;
            int usedInstants = (int)_player.GetAttribute("Used instants").CurrentValue;

            // New icons start as unavailable; the state loop below sets their real state during
            // this same call.
            while (_instants.Count < maxInstants)
            {
                Image image = Object.Instantiate(_instantTemplate, graphicTransform).GetComponent<Image>();
                UIWidgetInstant instant = new UIWidgetInstant(image);
                instant.ChangeState(UIWidgetInstant.InstantState.Unavailable, _uiGraphicsSo, true, true);
                _instants.Add(instant);
            }
            // Extra icons are destroyed from the end, so the surviving icons keep their positions.
            while (_instants.Count > maxInstants)
            {
                _instants[_instants.Count - 1].Destroy();
                _instants.RemoveAt(_instants.Count - 1);
            }

            // Worked case: max 6, charged 1, available 3, used 1 gives index 0 charged, 1 to 3
            // available, 4 used and 5 unavailable. If the counts add up to more than the maximum,
            // the later states simply get no icons.
            for (int i = 0; i < _instants.Count; i++)
            {
                UIWidgetInstant.InstantState state;
                if (i < _chargedInstants) state = UIWidgetInstant.InstantState.Charged;
                else if (i < _chargedInstants + _availableInstants) state = UIWidgetInstant.InstantState.Available;
                else if (i < _chargedInstants + _availableInstants + usedInstants) state = UIWidgetInstant.InstantState.Used;
                else state = UIWidgetInstant.InstantState.Unavailable;

                _instants[i].ChangeState(state, _uiGraphicsSo, false, true);
            }
        }

        /// <summary>
        /// An affordable action marks the last available instants it would spend; one that costs
        /// more than the available instants marks them all as invalid.
        /// </summary>
        public void UpdateRaycast(Action action)
        {
            HideRaycast();

            // Worked case with charged 1 and available 3, so the available icons are indexes 1 to
            // 3. A cost of 2 marks 3 and 2 as valid, a cost of 5 marks 3, 2 and 1 as invalid, and
            // a cost of 0 marks nothing.
            bool isAffordable = action.APCost <= _availableInstants;
            int firstAvailable = _chargedInstants;
            int lastAvailable = _chargedInstants + _availableInstants - 1;
            int marked = isAffordable ? action.APCost : _availableInstants;

            // Walks downward from the last available icon, so the points that would be spent are
            // taken from the end of the available run.
            for (int i = lastAvailable; i > lastAvailable - marked && i >= firstAvailable; i--)
            {
                _instants[i].ChangeState(isAffordable ? UIWidgetInstant.InstantState.Valid_raycast : UIWidgetInstant.InstantState.Invalid_raycast, _uiGraphicsSo, false, true);
            }
        }

        public void HideRaycast()
        {
            // Every icon, marked or not, is asked to leave its preview state.
            foreach (UIWidgetInstant instant in _instants)
            {
                instant.ChangeBackFromRaycast(_uiGraphicsSo);
            }
        }
    }
}
