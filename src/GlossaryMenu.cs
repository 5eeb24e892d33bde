/*
 * Builds the glossary screen and filters its entries. Awake creates one GlossaryMenuItem per entry
 * from the GameDataDatabase and orders them alphabetically. Category toggles and the search field
 * both filter by switching item GameObjects on or off. Picking a single category clears the search
 * text. A non-empty search turns every toggle back on and filters by title instead. Each toggle
 * change pairs SetIsOnWithoutNotify with MultiImageToggle.ToggleState so the toggle's value and
 * its images stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Mitevel;
using Mitevel.Collections;
using Mitevel.Patterns;


public class GlossaryMenu : MonoBehaviour
{
	[SerializeField] private GameObject _menuObject;
	[SerializeField] private GlossaryMenuItem _glossaryMenuItemPrefab;
	[SerializeField] private Transform _glossaryMenuItemContainer;
	[SerializeField] private TMP_InputField _searchInputField;
	[SerializeField] private Toggle _allToggle;
	[SerializeField] private Toggle _gameToggle;
	[SerializeField] private Toggle _worldToggle;
	[SerializeField] private Toggle _effectsToggle;
	[SerializeField] private Toggle _statsToggle;

	/// <summary>
	/// Filled only in Awake, so the filter and search methods need Awake to have run first; after
	/// sorting, list order matches the container's sibling order.
	/// </summary>
	private List<GlossaryMenuItem> _glossaryDataItems;


	public bool IsVisible => _menuObject.activeSelf;


	public void Awake()
	{
		// Passing true lets FindObjectOfType also find a database on an inactive object.
		GlossaryData[] glossaryDataList = FindObjectOfType<GameDataDatabase>(true).GetAllGlossaryData();

		_glossaryDataItems = new List<GlossaryMenuItem>();
		
		foreach (GlossaryData glossaryData in glossaryDataList)
		{
			GlossaryMenuItem glossaryMenuItemInstance = Instantiate(_glossaryMenuItemPrefab, _glossaryMenuItemContainer);
			glossaryMenuItemInstance.Initialize(glossaryData);
			_glossaryDataItems.Add(glossaryMenuItemInstance);
		}

		// Titles are compared with rich text tags stripped, so "<b>Armor</b>" sorts as "Armor"
		// rather than by its tag characters.
		_glossaryDataItems.Sort((x, y) => x.TitleWithoutSymbols.CompareTo(y.TitleWithoutSymbols));

		// Sorting the list does not move any Transform; moving each item to last sibling in sorted
		// order rebuilds the container's order so the layout shows entries alphabetically.
		for (int i = 0; i < _glossaryDataItems.Count; i++)
		{
			_glossaryDataItems[i].transform.SetAsLastSibling();
		}
	}
	
	/// <summary>
	/// Works as a toggle: when the menu is already shown it hides instead. It checks
	/// activeInHierarchy, not the activeSelf behind IsVisible, so with an inactive parent it
	/// activates the menu again rather than hiding it.
	/// </summary>
	public void Display()
	{
		if (_menuObject.activeInHierarchy)
		{
			Hide();
			return;
		}

		_menuObject.SetActive(true);
	}

	public void Hide()
	{
		_menuObject.SetActive(false);
	}

	/// <summary>
	/// The All toggle selects every category; any other toggle becomes the only one on.
	/// SetIsOnWithoutNotify changes the toggles without raising their onValueChanged events.
	/// </summary>
	public void ToggleItemSelectionCategory(Toggle toggledObject)
	{
		if (toggledObject == _allToggle)
		{
			_allToggle.SetIsOnWithoutNotify(true);
			_allToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_gameToggle.SetIsOnWithoutNotify(true);
			_gameToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_worldToggle.SetIsOnWithoutNotify(true);
			_worldToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_effectsToggle.SetIsOnWithoutNotify(true);
			_effectsToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_statsToggle.SetIsOnWithoutNotify(true);
			_statsToggle.GetComponent<MultiImageToggle>().ToggleState(true);
	
			ToggleAllItemCategoryData();
			return;
		}

		// A category choice ends any search, so the search text is cleared without raising its
		// change event.
		_searchInputField.SetTextWithoutNotify("");
		_allToggle.SetIsOnWithoutNotify(false);
		_allToggle.GetComponent<MultiImageToggle>().ToggleState(false);
		
		// Each category toggle is on only if it was the one clicked, so clicking World leaves only
		// World on. A toggle matching none of the fields turns all of them off, and no filter
		// below runs, so item visibility stays as it was.
		_gameToggle.SetIsOnWithoutNotify(toggledObject == _gameToggle);
		_gameToggle.GetComponent<MultiImageToggle>().ToggleState(toggledObject == _gameToggle);
		_worldToggle.SetIsOnWithoutNotify(toggledObject == _worldToggle);
		_worldToggle.GetComponent<MultiImageToggle>().ToggleState(toggledObject == _worldToggle);
		_effectsToggle.SetIsOnWithoutNotify(toggledObject == _effectsToggle);
		_effectsToggle.GetComponent<MultiImageToggle>().ToggleState(toggledObject == _effectsToggle);
		_statsToggle.SetIsOnWithoutNotify(toggledObject == _statsToggle);
		_statsToggle.GetComponent<MultiImageToggle>().ToggleState(toggledObject == _statsToggle);
		
		// At most one category toggle can be on at this point, so this chain applies the filter
		// for the clicked one.
		if (_gameToggle.isOn)
		{
			ToggleItemCategoryData(GlossaryData.Tag.Game);
		}
		else if (_worldToggle.isOn)
		{
			ToggleItemCategoryData(GlossaryData.Tag.World);
		}
		else if (_effectsToggle.isOn)
		{
			ToggleItemCategoryData(GlossaryData.Tag.Effects);
		}
		else if (_statsToggle.isOn)
		{
			ToggleItemCategoryData(GlossaryData.Tag.Stats);
		}
	}

	public void ToggleAllItemCategoryData()
	{
		foreach (GlossaryMenuItem glossaryMenuItem in _glossaryDataItems)
		{
			glossaryMenuItem.gameObject.SetActive(true);
		}
	}
	
	/// <summary>
	/// Shows only items whose tag equals the given one and hides every other item.
	/// </summary>
	public void ToggleItemCategoryData(GlossaryData.Tag tag)
	{
		foreach (GlossaryMenuItem glossaryMenuItem in _glossaryDataItems)
		{
			glossaryMenuItem.gameObject.SetActive(glossaryMenuItem.GlossaryData.tag == tag);
		}
	}

	public void SearchItemData()
	{
		// Clearing the search restores the full list through the same path as clicking All.
		if(_searchInputField.text.NullOrEmpty())
		{
			ToggleItemSelectionCategory(_allToggle);
			return;
		}
		
		// Search runs across every category, so a single-category selection is replaced by all
		// toggles on.
		if (_allToggle.isOn == false)
		{
			_allToggle.SetIsOnWithoutNotify(true);
			_allToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_gameToggle.SetIsOnWithoutNotify(true);
			_gameToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_worldToggle.SetIsOnWithoutNotify(true);
			_worldToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_effectsToggle.SetIsOnWithoutNotify(true);
			_effectsToggle.GetComponent<MultiImageToggle>().ToggleState(true);
			_statsToggle.SetIsOnWithoutNotify(true);
			_statsToggle.GetComponent<MultiImageToggle>().ToggleState(true);
		}
		
		foreach (GlossaryMenuItem glossaryMenuItem in _glossaryDataItems)
		{
			// Case-insensitive substring match, so "arm" finds "Armor". It tests Title, which
			// keeps any rich text tags, not the stripped TitleWithoutSymbols used for sorting.
			glossaryMenuItem.gameObject.SetActive(glossaryMenuItem.Title.ToLower().Contains(_searchInputField.text.ToLower()));
		}
	}
}
