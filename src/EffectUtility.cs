using System.Collections.Generic;
using Mitevel.Tiles;
using Mitevel.Transposition;

/// <summary>
/// Merges effect alignments with bitwise OR, so the result holds every flag found; a null or empty
/// list gives NONE.
/// </summary>
public static class EffectUtility
{
    public static EffectAlignment GetAlignement(List<Effect> effects)
    {
        EffectAlignment align = EffectAlignment.NONE;
        if (effects != null)
        {
            foreach (var effect in effects)
            {
                align |= effect.EffectAlignment;
            }
        }
        return align;
    }

    public static EffectAlignment GetAlignement(List<TileEffect> tileEffects)
    {
        EffectAlignment align = EffectAlignment.NONE;
        if (tileEffects != null)
        {
            foreach (var effect in tileEffects)
            {
                // Tile effects carry their alignment on the wrapped effect.
                align |= effect.effect.EffectAlignment;
            }
        }
        return align;
    }
}
