using System;
using UnityEngine;

/// <summary>
/// The fixed portrait and silhouette of a unique patient, found by the patient's id.
/// </summary>
[Serializable]
public class UniquePatientGraphics
{
    public string id;
    public Sprite portrait;
    public Sprite silhouette;

    public UniquePatientGraphics(string id)
    {
        this.id = id;
        portrait = new Sprite();
        silhouette = new Sprite();
    }
}
