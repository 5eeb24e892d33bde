/*
 * Base for UI widgets driven by a RectTransform: subclasses must implement Initialize and
 * ToggleDisplay, and may override DestroyWidget, which does nothing by default.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public abstract class Widget
{
    public string Type { get; protected set; }
    protected bool isDisplayed = false;
    protected RectTransform graphicTransform = null;
    protected List<Tween> _activeTweens = null;
    protected IEnumerator amw = null;

    public abstract void ToggleDisplay(bool isOn);
    public virtual void DestroyWidget() { }
    public abstract void Initialize(RectTransform graphicTransform);
}
