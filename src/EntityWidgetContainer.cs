/*
 * Pairs a widget's CanvasGroup with a float map keyed by the nested EntityActivity enum; the
 * constructor stores the group and starts the map empty.
 */
using System.Collections.Generic;
using UnityEngine;

public class EntityWidgetContainer
{
    public CanvasGroup cg;
    public Dictionary<EntityActivity, float> activityDict;

    public EntityWidgetContainer(CanvasGroup cg)
    {
        this.cg = cg;
        activityDict = new Dictionary<EntityActivity, float>();
    }

    public enum EntityActivity
    {
        healthChange,
        instantChange,
        inTurn,
        hovered,
        effectChange,
        dialogue,
        spawn,
        die,
        delayedSkill,
        invisible,
        detailsOn,
        skillResult,
    }
}
