/*
 * Holds one starting build read from JSON: a name, a description, a skill list, and a discipline
 * cost total that only the JSON constructor sums.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Mitevel.Transposition;

[System.Serializable]
public class InitialBuild : IGameData
{
    public string name;
    public string description;
    public int totalDisciplineCost = 0;
    public List<SkillItem> skills;

    public string Id { get; set; }

    public IGameData Clone()
    {
        return this;
    }

    [JsonConstructor]
    public InitialBuild(string Id, string name, string description, List<SkillItem> skills)
    {
        this.Id = Id;
        this.name = name;
        this.description = description;
        this.skills = skills;

        if(this.skills != null)
            foreach (SkillItem skill in skills)
            {
                // E.g. skills costing 2 and 3 give 5; a null list or the parameterless constructor
                // leaves it at 0.
                this.totalDisciplineCost += skill.StoredData.disciplineCost;
            }
    }
    public InitialBuild() { }
}
