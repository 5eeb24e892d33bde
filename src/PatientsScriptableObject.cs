using System.Collections.Generic;
using UnityEngine;
using Mitevel.VFX.VFXMaker;

/// <summary>
/// The patients' portraits (per patient type, each with its variants), the silhouettes shown on
/// the patients menu, and the graphics of the unique patients. Every list holds at least one
/// entry, since the patient generator rolls an index in each.
/// </summary>
[CreateAssetMenu(menuName = "Scriptable objects/Patients SO")]
public class PatientsScriptableObject : ScriptableObject
{
    [Header("Portraits")]
    public List<PortraitVariants> youngManPortraits = new List<PortraitVariants> { new PortraitVariants() };
    public List<PortraitVariants> youngWomanPortraits = new List<PortraitVariants> { new PortraitVariants() };
    public List<PortraitVariants> oldManPortraits = new List<PortraitVariants> { new PortraitVariants() };
    public List<PortraitVariants> oldWomanPortraits = new List<PortraitVariants> { new PortraitVariants() };
    public List<PortraitVariants> silentManPortraits = new List<PortraitVariants> { new PortraitVariants() };
    public List<PortraitVariants> silentWomanPortraits = new List<PortraitVariants> { new PortraitVariants() };

    [Header("Silhouettes")]
    public List<Sprite> maleSilhouettes = new List<Sprite> { new Sprite() };
    public List<Sprite> femaleSilhouettes = new List<Sprite> { new Sprite() };

    [Header("Unique patients")]
    public List<UniquePatientGraphics> uniquePatientGraphics = new List<UniquePatientGraphics>();

    public Sprite GetYoungManPortrait(int index, int variantIndex) => GetPortrait(youngManPortraits, index, variantIndex);
    public Sprite GetYoungWomanPortrait(int index, int variantIndex) => GetPortrait(youngWomanPortraits, index, variantIndex);
    public Sprite GetOldManPortrait(int index, int variantIndex) => GetPortrait(oldManPortraits, index, variantIndex);
    public Sprite GetOldWomanPortrait(int index, int variantIndex) => GetPortrait(oldWomanPortraits, index, variantIndex);
    public Sprite GetSilentManPortrait(int index, int variantIndex) => GetPortrait(silentManPortraits, index, variantIndex);
    public Sprite GetSilentWomanPortrait(int index, int variantIndex) => GetPortrait(silentWomanPortraits, index, variantIndex);

    private Sprite GetPortrait(List<PortraitVariants> portraits, int index, int variantIndex)
    {
        return portraits[index].portraits[variantIndex];
    }

    /// <summary>
    /// A unique patient with no graphics of its own yet gets a blank entry, kept for the next call.
    /// </summary>
    public UniquePatientGraphics GetUniquePatientGraphics(string patientId)
    {
        UniquePatientGraphics graphics = uniquePatientGraphics.Find(x => x.id == patientId);
        if (graphics == null)
        {
            graphics = new UniquePatientGraphics(patientId);
            uniquePatientGraphics.Add(graphics);
        }
        return graphics;
    }
}
