/*
 * Collects what a save validation changed: removed gear, synapse and skill entries, reset flags
 * and reforge flags, grouped into item and affix results. Each HasChangedState reports whether
 * anything in its own scope was flagged.
 */
using System.Collections.Generic;

public class SaveStateValidatorResultInfo
{
    public class ItemPersistence
    {
        public List<string> RemovedGear                 = new List<string>();
        public List<string> RemovedSynapse              = new List<string>();
        public List<string> RemovedSkills               = new List<string>();
        public bool         PatientResetRequired        = false;
        public bool         ShopResetRequired           = false;

        public bool HasChangedState()
        {
            // True when any removal list is non-empty or either reset flag is set.
            return RemovedSynapse.Count > 0 || RemovedSkills.Count > 0 || RemovedGear.Count > 0 
                || PatientResetRequired || ShopResetRequired;
        }
    }

    public class AffixPersistence
    {
        public bool SkillReforgeRequired  = false;

        public bool HasChangedState()
        {
            return SkillReforgeRequired;
        }
    }

    public bool             MindTreeHasBeenReset            = false;
    public bool             RegeneratePatientsName          = false;
    public bool             ReforgeSkills                   = false;
    public ItemPersistence  ItemPersistenceResult           = new ItemPersistence();
    public AffixPersistence AffixPersistenceResult          = new AffixPersistence();

    public bool HasChangedState()
    {
        // Only the two nested results and MindTreeHasBeenReset count here; RegeneratePatientsName
        // and ReforgeSkills do not affect the result.
        return ItemPersistenceResult.HasChangedState() || AffixPersistenceResult.HasChangedState() 
            || MindTreeHasBeenReset;
    }
}
