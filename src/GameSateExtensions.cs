/*
 * Reports whether the synapse id is held by a skill set other than the current one, skipping the
 * set whose id equals the current inventory's and stopping at the first match.
 */
using Newtonsoft.Json;
using UnityEngine;

public static class GameSateExtensions
{
  public static bool IsSynapseUsedInAnotherSkillset(this GameState gameState, string sId)
  {
    bool usedInAnotherSkillSet = false;
    
    foreach (var skillInventoryState in gameState.characterState.skillSets)
    {
      if (skillInventoryState.skillsetId == gameState.characterState.skillInventory.skillsetId)
        continue;

      if (skillInventoryState.GetSkillItemFromSynapse(sId) != null)
      {
        usedInAnotherSkillSet = true;
        break;
      }
    }
    return usedInAnotherSkillSet;
  }
}
