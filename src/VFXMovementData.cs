/*
 * Serializable settings for moving a VFX from caster to target in a straight line or a parabola,
 * with separate DOTween ease, duration and arc height for the in and out phases, plus a loop
 * count.
 */
using System;
using DG.Tweening;
using UnityEngine;

[Serializable]
public class VFXMovementData {
	public enum MovementType {
		None,
		CasterToTargetStraight,
		CasterToTargetParabola,
	}
	
	[Header("In movement")]
	public MovementType inMovementType;
	public Ease inEase;
	public float inMovementDuration;
	public float inParabolaHeight;
	
	[Header("Out movement")]
	public MovementType outMovementType;
	public Ease outEase;
	public float outMovementDuration;
	public float outParabolaHeight;
	
	
	public int loopCount;
}
