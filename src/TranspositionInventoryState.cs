/// <summary>
/// The items picked up during a transposition (ankhs, currency and the rest), held apart from the
/// character's inventories until the run ends.
/// </summary>
[System.Serializable]
public class TranspositionInventoryState : InventoryState<GenericItem>
{
}
