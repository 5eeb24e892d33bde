/*
 * Maps entity asset ids to lists of animation feedback. Each animation id is paired with a VFX id,
 * an SFX id and a flag about child lights. The lookup map is built from the serialized list on the
 * first query and reused afterward. Unknown ids are logged as errors and return null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Transposition;

[CreateAssetMenu(menuName = "Scriptable objects/Entity animation SO")]
public class EntityAnimationScriptableObject : ScriptableObject
{
	//Unity will not allow editing of a resource in Default Resources, but will allow in Editor Default Resources
	private const string EDITOR_ENTITY_PATH = "Assets/Editor Default Resources/Entities/";

	public List<EntityAnimationFeedbackData> entityAnimationFeedbackData;

	private Dictionary<string, EntityAnimationFeedbackData> _entityAnimationFeedbackDataDict = null;

	public EntityAnimationFeedbackData GetEntityAnimationFeedbackData(string assetId)
	{
		if (_entityAnimationFeedbackDataDict == null)
		{
			_entityAnimationFeedbackDataDict = PopulateDict(entityAnimationFeedbackData);
		}

		if (_entityAnimationFeedbackDataDict.ContainsKey(assetId) == false)
		{
			WLog.LogError("No entity animation feedback data for asset id " + assetId, WLog.LogLevel.fundamental);
			return null;
		}
		return _entityAnimationFeedbackDataDict[assetId];
	}	

	private Dictionary<string, EntityAnimationFeedbackData> PopulateDict(List<EntityAnimationFeedbackData> list)
	{
		Dictionary<string, EntityAnimationFeedbackData> dict = new Dictionary<string, EntityAnimationFeedbackData>();
		// When several entries share an assetId, the first one listed wins.
		foreach (EntityAnimationFeedbackData data in list)
		{
			if (dict.ContainsKey(data.assetId) == false)
			{
				dict.Add(data.assetId, data);
			}
		}
		return dict;
	}

	public void UpdateEntityAssets()
	{
	}
}

[Serializable]
public class EntityAnimationFeedbackData
{
	public string assetId;
	public List<AnimationData> animationVfx;

	/// <summary>
	/// Stores the given list reference as is.
	/// </summary>
	public EntityAnimationFeedbackData(string assetId, List<AnimationData> animationVfx)
	{
		this.assetId = assetId;
		this.animationVfx = animationVfx;
	}

	public EntityAnimationFeedbackData(string assetId)
	{
		this.assetId = assetId;
		this.animationVfx = new List<AnimationData>();
	}

	/// <summary>
	/// The parameterless constructors set empty strings, and an empty list where there is one, so
	/// no field starts out null.
	/// </summary>
	public EntityAnimationFeedbackData()
	{
		this.assetId = "";
		this.animationVfx = new List<AnimationData>();
	}
}

[Serializable]
public class AnimationData
{
	public string animationId;
	public string vfxId;
	public string sfxId;

	public bool disablesChildrenLights;

	public AnimationData(string animationId, string vfxId, string sfxId, bool disablesChildrenLights)
	{
		this.animationId = animationId;
		this.vfxId = vfxId;
		this.sfxId = sfxId;
		this.disablesChildrenLights = disablesChildrenLights;
	}

	public AnimationData()
	{
		this.animationId = "";
		this.vfxId = "";
		this.sfxId = "";
		this.disablesChildrenLights = false;
	}
}
