using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Utilities.Localization
{
	/// <summary>
	/// A settings slider with the text that shows its value. Its change handler on the settings
	/// menu writes the setting and the text.
	/// </summary>
	public class SettingsSlider : MonoBehaviour
	{
		[SerializeField] private Slider _slider;

		public TextMeshProUGUI valueTm;

		/// <summary>
		/// Moves the slider, which runs its change handler, then shows valueText, or the value
		/// rounded when none is given.
		/// </summary>
		public void SetValueWithSliderModify(float value, string valueText = null)
		{
			_slider.value = value;
			valueTm.text = valueText ?? Mathf.Round(value).ToString();
		}
	}
}
