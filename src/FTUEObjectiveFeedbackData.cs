/// <summary>
/// Holds a tile particle id and releases it through ParticleManager.
/// </summary>
public class FTUEObjectiveFeedbackData {
    public int tileVfxId;

    public void ReleaseFeedback(ParticleManager particleManager) {
        particleManager.ReleaseParticleObject(tileVfxId);
    }
}
