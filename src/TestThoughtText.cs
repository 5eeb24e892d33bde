/*
 * Inspector-driven test component for thought text; on Start it looks up a ThoughtTextManager in
 * the scene.
 */
using System.Collections.Generic;
using UnityEngine;
using Mitevel;

public class TestThoughtText : MonoBehaviour
{
    #region MembersInspector
    public ThoughtTextManager thoughtTextManager;
    public List<ThoughtTextElement> textElements;
    public float fadeInTime;
    public float fadeOutTime;
    public bool lockInput;
    public bool LAUNCH;
    #endregion MembersInspector

    #region MonobehaviorMethods
    private void Start()
    {
        // Replaces whatever manager was assigned in the inspector.
        thoughtTextManager = FindObjectOfType<ThoughtTextManager>();
    }

    private void Update()
    {
        // The flag is cleared on the first frame after it is set.
        if (LAUNCH)
        {
            LAUNCH = false;
        }
    }
    #endregion MonobehaviorMethods

    #region Methods
    private void TestCallback()
    {
        WLog.Log("Callback", WLog.LogLevel.fundamental);
    }
    #endregion Methods
}
