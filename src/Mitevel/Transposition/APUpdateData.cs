namespace Mitevel.Transposition
{
    /// <summary>
    /// The four AP counts an AP widget shows, queued while an earlier change is still animating.
    /// </summary>
    public class APUpdateData
    {
        public int newMaxInstants;
        public int newChargedInstants;
        public int newAvailableInstants;
        public int newUsedInstants;

        public APUpdateData(int newMaxInstants, int newChargedInstants, int newAvailableInstants, int newUsedInstants)
        {
            this.newMaxInstants = newMaxInstants;
            this.newChargedInstants = newChargedInstants;
            this.newAvailableInstants = newAvailableInstants;
            this.newUsedInstants = newUsedInstants;
        }
    }
}
