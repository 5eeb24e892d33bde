/*
 * Pairs a localized string with a localized sprite for one dropdown entry.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

namespace Utilities.Localization
{
	[System.Serializable]
	public class LocalizedDropdownOption
	{
		public LocalizedString text;

		public LocalizedSprite sprite;
	}
}
