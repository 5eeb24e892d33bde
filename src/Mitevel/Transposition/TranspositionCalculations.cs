/*
 * Works out a skill's action point cost: skills that spend all instants cost whatever was spent,
 * and the others cost their instant cost, reduced by one under apotheosis.
 */
using Mitevel.Transposition;
using UnityEngine;

namespace Mitevel.Transposition
{
    public static class TranspositionCalculations
    {
        public static int CalculateSkillAPCost(TranspositionEntity caster, int spentAP, Skill testedSkill)
        {
            if (testedSkill.DoesSpendAllInstants)
            {
                return spentAP;
            }
            else
            {
                int APCost = testedSkill.InstantCost;
                // Example: a cost of 3 with apotheosis becomes 2, while a cost of 1 stays 1, so
                // the reduction never takes a cost below 1.
                if(caster.StatusComponent.ApotheosisValue && APCost > 1)
                {
                    APCost--;
                }

                return APCost;
            }
        }

    }
}
