/*
 * Serializable record for one visual effect, keyed by id: the prefab to spawn, its offset, scale
 * and duration, how it is depth-sorted, and optional movement settings.
 */
using System;
using UnityEngine;

[Serializable]
public class VFXData {
	public string id;
	public GameObject prefab;
	public Vector2 offset;
	public Vector2 scaleMultiplier;
	[Tooltip("-1 for an infinite duration")]
	public float duration;
	[Tooltip("Is the VFX rendering order sorted with entities and obstacles according to its position on the grid?")]
	public bool zSorted;
	public float extraZOffset;
	public float entityMeshScaleMultiplier;

	/// <summary>
	/// The constructor does not set this, so entries built in code leave it null until it is
	/// assigned.
	/// </summary>
	public VFXMovementData vfxMovementData; 

	public VFXData(string id, GameObject prefab, Vector2 offset, Vector2 scaleMultiplier, float duration,
		bool zSorted, float extraZOffset, float entityMeshScaleMultiplier) {
		this.id = id;
		this.prefab = prefab;
		this.offset = offset;
		this.duration = duration;
		this.zSorted = zSorted;
		this.extraZOffset = extraZOffset;
		this.scaleMultiplier = scaleMultiplier;
		this.entityMeshScaleMultiplier = entityMeshScaleMultiplier;
	}
}
