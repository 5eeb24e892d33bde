/*
 * Holds inspector-assigned gradients for the right, top, left and bottom edges plus a current
 * value; its Start and Update methods contain no code.
 */
using UnityEngine;
using UnityEngine.UI.Extensions;
using Mitevel.Tags;

public class Vignette : MonoBehaviour
{

    [SerializeField] private Gradient2 _rightGradient = null;
    [SerializeField] private Gradient2 _topGradient = null;
    [SerializeField] private Gradient2 _leftGradient = null;
    [SerializeField] private Gradient2 _botGradient = null;

    private float _currentValue = 0;

    private void Start()
    {

    }

    private void Update()
    {
        
    }
}
