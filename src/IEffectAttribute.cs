/*
 * An effect attribute reports whether it holds a value and can clone itself.
 */
using UnityEngine;

public interface IEffectAttribute
{
    bool HasValue();

    IEffectAttribute Clone();


}
