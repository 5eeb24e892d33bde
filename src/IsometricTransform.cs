/*
 * Wraps a Transform so that each position set by x and y also gets a z value from
 * IsometricWorldManager for the object's layer. Between SetMovement and SetStationary, the move's
 * origin and destination cells are passed along so sorting holds mid-move.
 */
using UnityEngine;
using Mitevel.Basics;
using Mitevel.Patterns;

public class IsometricTransform
{
    private Transform transform = null;
    private int layer = 0;

    // For more accurate z sorting while moving
    private Position2D curOrigin;
    private Position2D curDestination;

    public bool IsMoving { get; private set; }

    public Vector3 Position
    {
        get
        {
            return transform.position;
        }

        set
        {
            if (!IsMoving)
            {
                // The incoming z is discarded and replaced by the sorted value.
                transform.position = new Vector3(value.x, value.y, Singleton<IsometricWorldManager>.Instance.GetDynamicZSorting(value, layer));
            }
            else
            {
                transform.position = new Vector3(value.x, value.y, Singleton<IsometricWorldManager>.Instance.GetDynamicZSorting(value, layer, curOrigin, curDestination));
            }
        }
    }

    public IsometricTransform(Transform transform, int layer)
    {
        this.transform = transform;
        this.layer = layer;
        // These stay invalid until SetMovement supplies a real move.
        curOrigin = Position2D.invalid;
        curDestination = Position2D.invalid;
    }

    public void SetMovement(Position2D origin, Position2D destination)
    {
        IsMoving = true;
        curOrigin = origin;
        curDestination = destination;
    }

    public void SetStationary()
    {
        IsMoving = false;
        // Reassigning the current position recomputes z with the stationary rule now that IsMoving
        // is false.
        Position = transform.position;
    }

    public void DestroyTransform()
    {
        GameObject.Destroy(transform.gameObject);
    }

    public Transform GetTransform()
    {
        return transform;
    }
}
