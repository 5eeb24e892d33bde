/// <summary>
/// Runtime progress for one unlock condition: its definition data, failed and unlocked flags, and a
/// progress counter currentX, all starting false or zero. Clone copies the data through
/// UnlockConditionData.Clone, which builds fresh lists, and carries the three progress values over
/// unchanged.
/// </summary>
public class UnlockCondition
{
    public UnlockConditionData unlockConditionData;
    public bool hasFailed;
    public bool unlocked;
    public int currentX;

    public UnlockCondition Clone()
    {
        return new UnlockCondition((UnlockConditionData)unlockConditionData.Clone(), hasFailed, unlocked, currentX);
    }

    public UnlockCondition(UnlockConditionData unlockConditionData)
    {
        this.unlockConditionData = unlockConditionData;
        hasFailed = false;
        unlocked = false;
        currentX = 0;
    }

    public UnlockCondition(UnlockConditionData unlockConditionData, bool hasFailed, bool unlocked, int currentX)
    {
        this.unlockConditionData = unlockConditionData;
        this.hasFailed = hasFailed;
        this.unlocked = unlocked;
        this.currentX = currentX;
    }
}
