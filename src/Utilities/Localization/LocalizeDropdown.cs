using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Utilities.Localization
{
	/// <summary>
	/// Fills the dropdown on the same object with its options' localized texts, again each time a
	/// text changes (a new locale), keeping selectedOptionIndex selected. The player's choice is
	/// written back to selectedOptionIndex.
	/// </summary>
	[RequireComponent(typeof(TMP_Dropdown))]
	public class LocalizeDropdown : MonoBehaviour
	{
		public List<LocalizedDropdownOption> options;

		public int selectedOptionIndex;

		private TMP_Dropdown _dropdown;

		private void Start()
		{
			_dropdown = GetComponent<TMP_Dropdown>();
			_dropdown.onValueChanged.AddListener(index => selectedOptionIndex = index);

			foreach (LocalizedDropdownOption option in options)
			{
				option.text.StringChanged += _ => UpdateDropdown();
			}
			UpdateDropdown();
		}

		private void OnEnable()
		{
			if (_dropdown != null) UpdateDropdown();
		}

		private void UpdateDropdown()
		{
			_dropdown.ClearOptions();
			foreach (LocalizedDropdownOption option in options)
			{
				_dropdown.options.Add(new TMP_Dropdown.OptionData(option.text.GetLocalizedString()));
			}
			_dropdown.SetValueWithoutNotify(selectedOptionIndex);
			_dropdown.RefreshShownValue();
		}
	}
}
