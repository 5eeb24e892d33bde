/*
 * Shows one glossary entry as a row. Initialize stores the entry and maps its tag to a category
 * localization key. It binds the title, description and category LocalizeStringEvents to their
 * keys and fills the three labels straight away from LocUtility. Title and TitleWithoutSymbols
 * read back the title label, so they return whatever text was set last. GlossaryMenu uses them for
 * sorting and searching.
 */
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using Mitevel;
using Mitevel.Patterns;


public class GlossaryMenuItem : MonoBehaviour
{
	[SerializeField] private TextMeshProUGUI _titleText;
	[SerializeField] private TextMeshProUGUI _descriptionText;
	[SerializeField] private TextMeshProUGUI _categoryText;
	[SerializeField] private LocalizeStringEvent _titleLocalizeStringEvent;
	[SerializeField] private LocalizeStringEvent _descriptionLocalizeStringEvent;
	[SerializeField] private LocalizeStringEvent _categoryLocalizeStringEvent;
	
	public GlossaryData GlossaryData { get; private set; }
	
	public string Title => _titleText.text;

	/// <summary>
	/// The non-greedy pattern removes each &lt;...&gt; tag separately, so
	/// "&lt;color=red&gt;Burn&lt;/color&gt;" becomes "Burn". The regex runs again on every read.
	/// </summary>
	public string TitleWithoutSymbols => Regex.Replace(_titleText.text, "\\<.*?\\>", "");


	public void Initialize(GlossaryData glossaryData)
	{
		GlossaryData = glossaryData;

		// A tag the switch does not cover leaves the category key empty, and that empty key is
		// passed on to both the binding and the lookup.
		string category = "";
		switch (glossaryData.tag)
		{
			case GlossaryData.Tag.Game: category = GlossaryData.GAME_TAG_LOCKEY;
				break;
			case GlossaryData.Tag.World: category = GlossaryData.WORLD_TAG_LOCKEY;
				break;
			case GlossaryData.Tag.Effects: category = GlossaryData.EFFECTS_TAG_LOCKEY;
				break;
			case GlossaryData.Tag.Stats: category = GlossaryData.STATS_TAG_LOCKEY;
				break;
		}
		
		SetLocKeys(glossaryData.titleLocKey, glossaryData.descrLocKey, category);
		// Setting the labels directly means Title has a value as soon as Initialize returns.
		// GlossaryMenu.Awake relies on this when it sorts the items right after initializing them.
		SetText(Singleton<LocUtility>.Instance.GetLocStringText(glossaryData.titleLocKey),
				Singleton<LocUtility>.Instance.GetLocStringText(glossaryData.descrLocKey),
				Singleton<LocUtility>.Instance.GetLocStringText(category));
	}

	public void SetLocKeys(string title, string description, string category)
	{
		Singleton<LocUtility>.Instance.UpdateLocKey(_titleLocalizeStringEvent, title, true);
		Singleton<LocUtility>.Instance.UpdateLocKey(_descriptionLocalizeStringEvent, description);
		Singleton<LocUtility>.Instance.UpdateLocKey(_categoryLocalizeStringEvent, category);
	}
	
	public void SetText(string title, string description, string category)
	{
		_titleText.text = title;
		_descriptionText.text = description;
		_categoryText.text = category;
	}	
}
