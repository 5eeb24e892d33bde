using UnityEngine;

/// <summary>
/// Empty placeholder component; attaching it has no effect at runtime.
/// </summary>
public class TestPositions : MonoBehaviour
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
