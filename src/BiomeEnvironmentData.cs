/*
 * Holds lighting, fog, background, particle, ambient sound and menu color settings for one biome
 * environment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class BiomeEnvironmentData
{
	public Color ambientLightColor;
	public float ambientLightIntensity;
	public Color fogColor;
	public Color backgroundColor;
	public GameObject environmentParticles;

	public List<string> ambientSoundIds;

	public Sprite transposerLogBackground;

	public Color patientsMenuTextColor;
	public Color patientsMenuBgColor;

	public string GetRandomAmbientSoundId()
	{
		// ambientSoundIds must be non-empty; the int Range excludes its upper bound, so each id is
		// equally likely.
		return ambientSoundIds[UnityEngine.Random.Range(0, ambientSoundIds.Count)];
	}
}
