/*
 * Sets a random z rotation within `rotationRange` each time the object is enabled, leaving x and y
 * unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class RandomRotationOnEnable : MonoBehaviour
{
    public Vector2 rotationRange;

    private void OnEnable()
    {
        Vector3 rot = transform.rotation.eulerAngles;
        rot.z = UnityEngine.Random.Range(rotationRange.x, rotationRange.y);
        transform.rotation = Quaternion.Euler(rot);
    }

}
