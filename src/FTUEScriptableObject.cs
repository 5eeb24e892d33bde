/*
 * Holds tooltip and screen-fader timings plus tooltip and event definitions, with lookups by id
 * over both lists. Each lookup builds its map on first use, keeps the first entry for a repeated
 * id, and returns null for an unknown id.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Mitevel.Transposition;

[CreateAssetMenu(menuName = "Scriptable objects/FTUE SO")]
public class FTUEScriptableObject : ScriptableObject
{
	[Header("Anchor positions")]
	[SerializeField] private Vector2 _topRightAnchor;
	[SerializeField] private Vector2 _centerAnchor;

	[Header("Utility values")]
	public float tooltipAnimateInDuration;
	public Ease tooltipAnimateInEase;

	public float tooltipAnimateOutDuration;
	public Ease tooltipAnimateOutEase;

	public float screenFaderFadeInDuration;
	public float screenFaderFadeOutDuration;

	public float mouseMoveDeltaForHighlightMask;

	[Header("Tooltips")]
	public List<FTUETooltipData> tooltips;
	private Dictionary<string, FTUETooltipData> _tooltipsDict;

	[Header("FTUE events")]
	public List<FTUEEvent> ftueEvents;
	private Dictionary<string, FTUEEvent> _ftueEventsDict;

	public FTUETooltipData GetTooltip(string id)
	{
		// The map is built once, so tooltips added to the list after the first call are not found.
		if (_tooltipsDict == null)
		{
			PopulateTooltipsDict();
		}
		if (_tooltipsDict.ContainsKey(id) == false)
		{
			return null;
		}
		return _tooltipsDict[id];
	}

	private void PopulateTooltipsDict()
	{
		_tooltipsDict = new Dictionary<string, FTUETooltipData>();
		foreach (FTUETooltipData data in tooltips)
		{
			if (_tooltipsDict.ContainsKey(data.id) == false)
			{
				_tooltipsDict.Add(data.id, data);
			}
		}
	}

	public FTUEEvent GetFTUEEvent(string id)
	{
		// Same one-time build as the tooltip map: ids must be in ftueEvents before the first
		// query.
		if (_ftueEventsDict == null)
		{
			PopulateFTUEEventsDict();
		}
		if (_ftueEventsDict.ContainsKey(id) == false)
		{
			return null;
		}
		return _ftueEventsDict[id];
	}

	private void PopulateFTUEEventsDict()
	{
		_ftueEventsDict = new Dictionary<string, FTUEEvent>();
		foreach (FTUEEvent data in ftueEvents)
		{
			if (_ftueEventsDict.ContainsKey(data.id) == false)
			{
				_ftueEventsDict.Add(data.id, data);
			}
		}
	}
}
