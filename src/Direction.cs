/// <summary>
/// A room side, in the order of the door slots (MapManager.DoorEntities): 0 right, 1 top,
/// 2 left, 3 bottom.
/// </summary>
public enum Direction
{
    EAST,
    NORTH,
    WEST,
    SOUTH
}
