using UnityEngine;

/// <summary>
/// Component with empty lifecycle methods; it holds no state.
/// </summary>
public class SaveConverter : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
    }
}
