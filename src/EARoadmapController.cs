/*
 * Shows or hides a roadmap panel on each Toggle call by sliding it along x, fading it and turning
 * its dropdown arrow. _on holds the last requested state, and the three tween fields keep the
 * running animations so the next call can stop them.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Utility;
using Object = UnityEngine.Object;

public class EARoadmapController : MonoBehaviour
{
    [SerializeField, Header("Refs")] private RectTransform _roadmapRt;
    [SerializeField] private CanvasGroup _roadmapCg;
    [SerializeField] private RectTransform _dropdownArrowRt;
    
    [SerializeField, Header("Anim")] private float _animInDur;
    [SerializeField] private float _animOutDur;
    [SerializeField] private float _hiddenXPos;
    [SerializeField] private float _revealedXPos;

    private Tween _fadeTween, _moveTween, _rotateTween;
    
    private bool _on;
    
	public void Toggle() 
	{ 
		// The old tweens go to TryKillTween before new ones are built. DOTween tweens start from
		// the values in place when they begin, so a toggle mid-animation reverses from the current
		// rotation, alpha and x.
		Utility.TryKillTween(_fadeTween);
		Utility.TryKillTween(_moveTween);
		Utility.TryKillTween(_rotateTween);
		
		if (!_on)
		{
			_on = true;
			_rotateTween = _dropdownArrowRt.DORotate(new Vector3(0, 0, -90), _animInDur);
			_fadeTween = _roadmapCg.DOFade(1, _animInDur);
			_moveTween = _roadmapRt.DOAnchorPosX(_revealedXPos, _animInDur);
		}
		else
		{
			_on = false;
			_rotateTween = _dropdownArrowRt.DORotate(new Vector3(0, 0, 0), _animOutDur);
			_fadeTween = _roadmapCg.DOFade(0, _animOutDur);
			_moveTween = _roadmapRt.DOAnchorPosX(_hiddenXPos, _animOutDur);
		}
	}
}
