/*
 * Declares five damage categories, the last of them named unknown.
 */
using UnityEngine;

namespace Mitevel.Transposition
{
    public enum DamageType { pain, fear, grief, pure, unknown}
}
