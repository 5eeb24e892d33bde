/*
 * Groups the hub bar's static props, interactible props and environment assets; each static prop
 * has a name and a list of levels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "Scriptable objects/Hub bar SO")]
public class HubBarScriptableObject : ScriptableObject
{
	public List<BarStaticProp> staticProps;
	public List<BarInteractibleProp> interactibleProps;
	public List<BarEnvAsset> barEnvAssets;
}

[Serializable]
public class BarStaticProp
{
	public string name;
	public List<BarStaticPropLevel> levels;
}
