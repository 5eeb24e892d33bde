using System.Collections;

using FMODUnity;

using UnityEngine;
using UnityEngine.UI;

using Mitevel.Coroutines;

/// <summary>
/// Gear Menu acts as a singular unit whereby it can either toggle a submenu separated from the original GearMenu script,
/// or contain all its functions within the GearMenu itself.
/// 
/// Gear Main Menu role as a singular unit menu is to allow the switching between its submenus.
/// </summary>
public class GearMainMenu : Menu, ICallbackSubject {
	#region Attribute Declarations
	[SerializeField] private GearMenu _gearSubMenu;

	[SerializeField] private GearAlterationSubMenu _gearAlterationSubMenu;

	[SerializeField] private Toggle _loadoutToggle;
	[SerializeField] private Toggle _alterationToggle;

	[SerializeField] private MultiImageToggle[] _tabMultiImageToggles;

	private ICallbackObserver callbackObserver;

	private int _currentSubMenu;
	#endregion

	#region Methods
	public bool IsUp => _menuObject.activeInHierarchy;

	/// <summary>
	/// Displays GearMainMenu and its current submenu.
	/// </summary>
	public override void Display() {
		_menuObject.SetActive(true);

		// The remembered tab is selected and opened; Hide resets the index, so the next Display
		// opens the loadout tab.
		ClickSubMenuTab(_currentSubMenu);
		SwitchSubMenu(_currentSubMenu);
	}

	/// <summary>
	/// Hides GearMainMenu and the selected submenu.
	/// </summary>
	public override void Hide() {
		// Only the submenu recorded as current is hidden; any other index leaves both submenus
		// unchanged.
		if (_currentSubMenu == 0) {
			_gearSubMenu.Hide();
		} else if (_currentSubMenu == 1) {
			_gearAlterationSubMenu.Hide();
		}

		if (_currentSubMenu != 0) {
			_currentSubMenu = 0;
		}

		_menuObject.SetActive(false);
	}

	/// <summary>
	/// Switches between Gear (index 0) and Alteration (index 1) submenus.
	/// </summary>
	public void SwitchSubMenu(int index) {
		// Toggles raise callbacks both on and off; acting only when the matching toggle is on
		// skips the callback from the toggle being switched off.
		if (index == 0 && !_loadoutToggle.isOn || index == 1 && !_alterationToggle.isOn) return;

		// When the tutorial locks this tab, the previous tab is reselected and _currentSubMenu is
		// left unchanged.
		if (FTUEActionManager.IsFtueActionLocked(new FTUEActionCheckParam("Opened gear submenu", index))) {
			CoroutineManager.Instance.CallCoroutine(SwapBackToTab(_currentSubMenu));
			return;
		}

		if (index == 0) {
			_gearAlterationSubMenu.Hide();

			_gearSubMenu.Display();
		} else if (index == 1) {
			_gearSubMenu.Hide();

			_gearAlterationSubMenu.Display();
		}

		_currentSubMenu = index;
	}

	private IEnumerator SwapBackToTab(int index) {
		ClickSubMenuTab(index);
		// The tab visuals are restored one frame later, after the toggle group has finished
		// processing the switch back.
		yield return new WaitForEndOfFrame();
		for (int i = 0; i < _tabMultiImageToggles.Length; i++) {
			if (i == index) {
				_tabMultiImageToggles[i].ToggleState(true);
			} else {
				_tabMultiImageToggles[i].ToggleState(false);
			}
		}
	}

	/// <summary>
	/// Clicks on the respective tab of submenu switcher panel.
	/// </summary>
	public void ClickSubMenuTab(int index) {
		if (index == 0) {
			_loadoutToggle.isOn = true;
		} else if (index == 1) {
			_alterationToggle.isOn = true;
		}
	}

	public void ToggleAlterationInteractability(bool state) => _alterationToggle.interactable = state;

	/// <summary>
	/// Only one observer is held; attaching replaces it, and detaching clears it whichever observer
	/// is passed.
	/// </summary>
	public void Attach(ICallbackObserver observer) {
		callbackObserver = observer;
	}

	public void Detach(ICallbackObserver observer) {
		callbackObserver = null;
	}

	public void CallbackNotify(string tag, object subject, System.Action callback) {
		if (callbackObserver == null) return;

		callbackObserver.Update(tag, subject, callback);
	}
	#endregion
}
