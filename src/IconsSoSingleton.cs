/*
 * Forwards icon and portrait requests by id to the assigned icons asset, so callers reach it
 * through the singleton instead of holding the asset themselves.
 */
using UnityEngine;
using Mitevel.Patterns;

public class IconsSoSingleton : Singleton<IconsSoSingleton>
{
    public IconsScriptableObject iconsSo;

    public Sprite GetSkillIcon(string id)
    {
        return iconsSo.GetSkillIcon(id);
    }

    public Sprite GetRandomSkillIcon()
    {
        return iconsSo.GetRandomSkillIcon();
    }

    public Sprite GetEntityPortrait(string id)
    {
        return iconsSo.GetEntityPortrait(id);
    }

    public Sprite GetEntityTypeIcon(string id)
    {
        return iconsSo.GetEntityTypeIcon(id);
    }

    public Sprite GetEffectIcon(string id)
    {
        return iconsSo.GetEffectIcon(id);
    }

    /// <summary>
    /// Unlike the sprite getters, this and the two methods below return arrays of id strings rather
    /// than sprites.
    /// </summary>
    public string[] GetAllOutOfFocusMarkIcons()
    {
        return iconsSo.GetAllOutOfFocusMarkIconIds();
    }

    public string[] GetEntityPortraits()
    {
        return iconsSo.GetEntityPortraits();
    }

    public string[] GetAreaIcons()
    {
        return iconsSo.GetAreaIcons();
    }
}
