/*
 * Holds tuning values for the post-effect shown when the player takes damage: weight and duration
 * ranges plus fade-in and fade-out times.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Scriptable objects/HUD widgets SO")]
public class HUDWidgetsSO : ScriptableObject
{
	[Header("Player HP")]
	public float takeDamagePostFxWeightMin;
	public float takeDamagePostFxWeightMax;
	public float takeDamagePostFxFadeInDur;
	public float takeDamagePostFxFadeOutDur;
	public float takeDamagePostFxDurationMin;
	public float takeDamagePostFxDurationMax;
}
