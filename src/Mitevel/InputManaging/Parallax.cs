using UnityEngine;

namespace Mitevel.InputManaging
{
    /// <summary>
    /// Moves the object it sits on (the background) by a fraction of the main camera's movement,
    /// so it seems farther away than the world.
    /// </summary>
    public class Parallax : MonoBehaviour
    {
        [SerializeField] private float _parallaxFactor = 0.1f;

        private Transform _cameraTransform;
        private Vector3 _initialPosition;
        private Vector3 _lastCameraPosition;

        private void Start()
        {
            _initialPosition = transform.position;
        }

        private void LateUpdate()
        {
            if (_cameraTransform == null)
            {
                if (Camera.main == null)
                {
                    return;
                }
                _cameraTransform = Camera.main.transform;
                _lastCameraPosition = _cameraTransform.position;
            }

            Vector3 cameraMovement = _cameraTransform.position - _lastCameraPosition;
            transform.position += new Vector3(cameraMovement.x, cameraMovement.y, 0) * _parallaxFactor;
            _lastCameraPosition = _cameraTransform.position;
        }

        /// <summary>
        /// Puts the background back where it started and follows the camera on from where the
        /// camera now is.
        /// </summary>
        public void ResetPosition()
        {
            transform.position = _initialPosition;
            if (_cameraTransform != null)
            {
                _lastCameraPosition = _cameraTransform.position;
            }
        }
    }
}
