/*
 * Singleton that keeps the current patient actor and its entity id. SetPatientEntity logs the
 * assignment, stores the actor, forces its team to 0 and records its EID. The getters return
 * whatever was last set, or the unset defaults before the first call.
 */
using Mitevel.Transposition;
using Mitevel.Debugging;
using Mitevel.Patterns;

public class PatientEntityManager : Singleton<PatientEntityManager>
{
    private TranspositionActor _patientEntity;
    
    //Could be redundant with patientEntity ID, but let's check later
    private EntityID _patientId;
    /// <summary>
    /// The protected constructor stops outside code from creating instances with new.
    /// </summary>
    protected PatientEntityManager() { }
    
    public void SetPatientEntity(TranspositionActor patientEntity)
    {
        WLog.Log("Setting player entity to " + patientEntity.Id, WLog.LogLevel.fundamental);
        _patientEntity = patientEntity;
        // Every actor assigned here is moved to team 0, overriding any earlier team.
        _patientEntity.SetTeam(0);
        SetPatientEntityId(patientEntity.EID);
    }

    private void SetPatientEntityId(EntityID patientId)
    {
        WLog.Log("Setting player id from to " + patientId.Value.ToString(), WLog.LogLevel.fundamental);
        _patientId = patientId;
    }

    public EntityID GetPatientId()
    {
        return _patientId;
    }

    public TranspositionActor GetPatientEntity()
    {
        return _patientEntity;
    }
}
