using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mitevel.VFX.VFXMaker
{
    /// <summary>
    /// One portrait of a patient type and its variants; a patient keeps the portrait index and
    /// the variant index it was generated with.
    /// </summary>
    [Serializable]
    public class PortraitVariants
    {
        public List<Sprite> portraits;

        public PortraitVariants()
        {
            portraits = new List<Sprite> { new Sprite() };
        }
    }
}
