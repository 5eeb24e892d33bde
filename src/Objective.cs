/*
 * Holds one objective's runtime progress (count, completion and two one-shot display flags) with
 * its static data attached but left out of JSON.
 */
using System;
using Newtonsoft.Json;

[Serializable]
public class Objective
{
    public string id;
    [JsonIgnore]
    public ObjectiveData data;
    
    public int currentX;
    public bool scheduledUpdate;
    public bool isComplete;
    public bool isNew;

    /// <summary>
    /// Copies the progress values; the data reference is shared, not copied.
    /// </summary>
    public Objective Clone()
    {
        return new Objective(id, currentX, scheduledUpdate, isComplete, isNew)
        {
            data = data
        };
    }

    [JsonConstructor]
    public Objective(string id, int currentX, bool scheduledUpdate, bool isComplete, bool isNew)
    {
        this.id = id;
        this.currentX = currentX;
        this.scheduledUpdate = scheduledUpdate;
        this.isComplete = isComplete;
        this.isNew = isNew;
    }
    
    /// <summary>
    /// Starts at zero progress and marked new, so the display shows it as new once.
    /// </summary>
    public Objective(ObjectiveData data)
    {
        this.id = data.Id;
        this.data = data;
        
        this.currentX = 0;
        this.scheduledUpdate = false;
        this.isComplete = false;
        this.isNew = true;
    }
}
