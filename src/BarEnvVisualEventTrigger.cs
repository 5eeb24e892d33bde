/*
 * Unity component whose Start and Update hooks are empty, so attaching it changes nothing.
 */
using UnityEngine;

public class BarEnvVisualEventTrigger : MonoBehaviour
{
    void Start()
    {

    }

    void Update()
    {

    }
}
