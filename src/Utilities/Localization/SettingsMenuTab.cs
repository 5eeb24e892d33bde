using UnityEngine;
using UnityEngine.UI;

namespace Utilities.Localization
{
	/// <summary>
	/// A tab of the settings menu: its toggle, the panel it shows, and the loc key of its title.
	/// </summary>
	[System.Serializable]
	public class SettingsMenuTab
	{
		public Toggle toggle;

		public GameObject go;

		public string labelKey;
	}
}
