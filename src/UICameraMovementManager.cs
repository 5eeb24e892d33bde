using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using Mitevel.Patterns;
#if ENABLE_LOGS
using Mitevel.Logging;
#endif

[RequireComponent(typeof(Camera))]
public class UICameraMovementManager : MonoBehaviour
{
    [SerializeField] private float _cameraAccelFactor = 1f;
    [SerializeField] private float _mouseDragCameraMovementSpeedMultiplier = 1f;
    [SerializeField] private float _cameraSpeed = 6f;
    [SerializeField] private float _arrowMovementMult = 8f;
    [SerializeField] private float _originalOrthoSize = 4f;
    [SerializeField] private float _maxOrthoSize = 6f;
    [SerializeField] private float _minOrthoSize = 2.5f;
    [SerializeField] private float _zoomDuration = 2.5f;
    [SerializeField] private Ease _zoomEaseType = Ease.Linear;
    [SerializeField] private float _zoomStep = .5f;
    public Camera mainCamera;

    private readonly float _horizontalScrollBoundaries = 0.0006f;

    private readonly float _verticalScrollBoundaries = 0.001f;

    private Vector3 _originalPosition;
    private Mitevel.InputManaging.InputManager _inputManager;

    #region Limits

    private GameState _gameState;
    private bool _freeControlMode;

    private float _effectiveCameraSpeedMultiplier;
    private float _xPositiveBoundary;

    private float _xNegativeBoundary;

    private float _yPositiveBoundary;

    private float _yNegativeBoundary;

    private bool _gameHasFocus = true;

    private Vector2 _previousFrameMousePos;
    private bool _previousFrameFreeControlMode;
    private bool _isCursorDragMovement;

    private CameraMovementManager.CameraDirection _movementDirection = CameraMovementManager.CameraDirection.NONE;
    private Vector2 _vectorCameraDirection = Vector2.zero;

    private bool FreeControlMode => _freeControlMode;

    #endregion

    #region Zoom Variables

    private Tween _zoomTween;
    private Tween _moveTween;
    private Action _latestMovementCallback;

    #endregion
    public bool isMoving;

    #region initialization

    private void Start()
    {
        _inputManager = FindObjectOfType<Mitevel.InputManaging.InputManager>();
        _gameState = FindObjectOfType<GameState>();
        UpdateCameraSpeed();
        _freeControlMode = false;
        _originalPosition = mainCamera.transform.position;
    }

    #endregion

    #region mainCode

    private void Update()
    {
        isMoving = false;
        
        if (!_gameHasFocus)
        {
            return;
        }
        
        if (!_freeControlMode)
        {
            _previousFrameFreeControlMode = false;
            return;
        }

        var screenWidth = Screen.width;
        var screenHeight = Screen.height;

        _xPositiveBoundary = screenWidth - screenWidth * _horizontalScrollBoundaries;
        _xNegativeBoundary = screenWidth * _horizontalScrollBoundaries;
        _yPositiveBoundary = screenHeight - (screenHeight * _verticalScrollBoundaries);
        _yNegativeBoundary = screenHeight * _verticalScrollBoundaries;

        var currentFrameMousePos = Mitevel.InputManaging.InputManager.CursorScreenPosition;
        if (!_previousFrameFreeControlMode && currentFrameMousePos == _previousFrameMousePos &&
            _movementDirection == CameraMovementManager.CameraDirection.NONE)
            return;
        
        if (_inputManager.MouseWheelDelta != 0)
            AdjustZoomLevel();

        var finalPosition = Vector3.zero;
        var originalPosition = mainCamera.transform.position;
        var movementArgument =
            _vectorCameraDirection != Vector2.zero
            ? _vectorCameraDirection
            : CalculateMovementDirection();
        _isCursorDragMovement = _vectorCameraDirection != Vector2.zero;
        
        if ((Mouse.current.middleButton.isPressed || Mouse.current.rightButton.isPressed) &&
            _previousFrameMousePos != currentFrameMousePos)
        {
            movementArgument = currentFrameMousePos - _previousFrameMousePos;
            finalPosition = originalPosition + (Vector3)(movementArgument * (_arrowMovementMult * -1));
        }
        else if (movementArgument != Vector2.zero)
            finalPosition = originalPosition + (Vector3)(movementArgument * _arrowMovementMult);

        _previousFrameMousePos = currentFrameMousePos;
        _previousFrameFreeControlMode = true;
        var cursorOnHorizontalEdge =
            currentFrameMousePos.x >= _xPositiveBoundary ||
            currentFrameMousePos.x <= _xNegativeBoundary;
        var cursorOnVerticalEdge =
            currentFrameMousePos.y >= _yPositiveBoundary ||
            currentFrameMousePos.y <= _yNegativeBoundary;
        if (cursorOnHorizontalEdge | cursorOnVerticalEdge)
        {
            _isCursorDragMovement = false;
            
            finalPosition = mainCamera.ScreenToWorldPoint(currentFrameMousePos);
            if (!cursorOnVerticalEdge)
                finalPosition.y = originalPosition.y;
            else if (!cursorOnHorizontalEdge)
                finalPosition.x = originalPosition.x;
        }

        if (finalPosition == Vector3.zero) return;
        
        // We keep the camera x within predefined range
        if (_cameraPositionXBoundaries != Vector2.zero)
        {
            var outOfBoundaries =
                (originalPosition.x >= _cameraPositionXBoundaries.y && finalPosition.x > originalPosition.x) ||
                (originalPosition.x <= _cameraPositionXBoundaries.x && finalPosition.x < originalPosition.x);
            if (outOfBoundaries)
                finalPosition = new Vector3(originalPosition.x, finalPosition.y, finalPosition.z);
        }

        if (_cameraPositionYBoundaries != Vector2.zero)
        {
            var outOfBoundaries =
                (originalPosition.y >= _cameraPositionYBoundaries.y && finalPosition.y > originalPosition.y) ||
                (originalPosition.y <= _cameraPositionYBoundaries.x && finalPosition.y < originalPosition.y);
            if (outOfBoundaries)
                finalPosition = new Vector3(finalPosition.x, originalPosition.y, finalPosition.z);
        }
        
        isMoving = true;
        
        mainCamera.transform.position = Vector3.MoveTowards(originalPosition,
            finalPosition, _effectiveCameraSpeedMultiplier *
                           Singleton<GameFlowManager>.Instance.DeltaTime * _cameraAccelFactor *
                           (_isCursorDragMovement ? _mouseDragCameraMovementSpeedMultiplier : 1f));

        #endregion
    }

    public void UpdateCameraSpeed()
    {
        _effectiveCameraSpeedMultiplier = _cameraSpeed * (0.5f +
                                                          _gameState
                                                              .settingsState.uiCameraSpeedMultiplier);
    }

    public void SetVectorCameraDirection(Vector2 vec)
    {
        _vectorCameraDirection = vec;
    }

    #region camera boundaries

    private Vector2 _cameraPositionXBoundaries;
    private Vector2 _cameraPositionYBoundaries;

    public void SetCameraPositionBoundaries(Vector2 xBoundaries, Vector2 yBoundaries)
    {
        _cameraPositionXBoundaries = xBoundaries;
        _cameraPositionYBoundaries = yBoundaries;
    }

    #endregion

    #region arrow movement

    public void AddMovementDirection(Vector2 direction)
    {
        if (direction.x > 0)
            _movementDirection += (int)CameraMovementManager.CameraDirection.RIGHT;
        if (direction.x < 0)
            _movementDirection += (int)CameraMovementManager.CameraDirection.LEFT;
        if (direction.y > 0)
            _movementDirection += (int)CameraMovementManager.CameraDirection.UP;
        if (direction.y < 0)
            _movementDirection += (int)CameraMovementManager.CameraDirection.DOWN;

        if (FTUEActionManager.CurrentClosureEvent != null &&
            FTUEActionManager.CurrentClosureEvent.ID == "FTUE Move camera")
        {
            Singleton<FTUEActionManager>.Instance.Notify("FTUE Move camera");
        }
    }

    public void AddMovementDirection(CameraMovementManager.CameraDirection direction)
    {
        if ((_movementDirection & direction) != 0) return;

        _movementDirection += (int)direction;
    }

    private Vector2 CalculateMovementDirection()
    {
        if (_movementDirection == CameraMovementManager.CameraDirection.NONE)
        {
            return Vector2.zero;
        }

        var direction = Vector2.zero;

        if ((_movementDirection & CameraMovementManager.CameraDirection.RIGHT) != 0)
        {
            direction += Vector2.right;
            _movementDirection -= CameraMovementManager.CameraDirection.RIGHT;
        }

        if ((_movementDirection & CameraMovementManager.CameraDirection.UP) != 0)
        {
            direction += Vector2.up;
            _movementDirection -= CameraMovementManager.CameraDirection.UP;
        }

        if ((_movementDirection & CameraMovementManager.CameraDirection.LEFT) != 0)
        {
            direction += Vector2.left;
            _movementDirection -= CameraMovementManager.CameraDirection.LEFT;
        }

        if ((_movementDirection & CameraMovementManager.CameraDirection.DOWN) != 0)
        {
            direction += Vector2.down;
            _movementDirection -= CameraMovementManager.CameraDirection.DOWN;
        }

        return direction;
    }

    #endregion

    #region zoom handling

    /// <summary>
    /// Returns _maxOrthoSize value.
    /// </summary>
    public float GetMaxZoomLevel()
    {
        return _maxOrthoSize;
    }

    /// <summary>
    /// Assigns a new numeric value to _maxOrthoSize.
    /// </summary>
    public void ChangeMaxZoomLevel(float newValue)
    {
        _maxOrthoSize = newValue;
    }

    /// <summary>
    /// Linearly adjusts the current camera orthographic size by a certain amount. 
    /// </summary>
    public void AdjustZoomLevel()
    {
        if (_zoomTween.IsActive()) _zoomTween.Kill();

        var zoomQtty = Mathf.Clamp(mainCamera.orthographicSize - _zoomStep * _inputManager.MouseWheelDelta,
            _minOrthoSize, _maxOrthoSize);

        var currentZoom = mainCamera.orthographicSize;

        if (Mathf.Approximately(zoomQtty, currentZoom)) return;

        if (_zoomDuration == 0f) mainCamera.orthographicSize = zoomQtty;
        else _zoomTween = DOTween.To(() => currentZoom, (x) => currentZoom = x, zoomQtty, _zoomDuration)
            .OnUpdate(() => mainCamera.orthographicSize = currentZoom)
            .SetEase(_zoomEaseType);
    }

    /// <summary>
    /// Linearly adjusts camera to a specific orthographic size in a given duration and triggers a callback on complete.
    /// </summary>
    public void AdjustZoomLevel(float value, float duration, Action callback = null,
        Ease ease = Ease.Linear)
    {
        if (value < 0)
            value = _originalOrthoSize;

        if (duration <= 0)
        {
            mainCamera.orthographicSize = value;
            callback?.Invoke();
            return;
        }

        mainCamera.DOOrthoSize(value, duration)
            .OnComplete(() => { callback?.Invoke(); })
            .SetEase(ease);
    }

    #endregion

    public void SetPosition(Vector3 pos)
    {
        mainCamera.transform.position = new Vector3(pos.x, pos.y, -10);
    }

    public void MoveToTargetPosition(Vector3 position, float duration, bool doesLockControl,
        Action callback = null, Ease ease = Ease.InOutExpo)
    {
        KillTweens();

        _latestMovementCallback = callback;

        WLog.Log("Camera move request to " + position.ToString() + " at " + Time.time, WLog.LogLevel.fundamental);

        position.z = -10;

        if (doesLockControl)
            _freeControlMode = false;

        if (duration == 0)
        {
            mainCamera.transform.position = position;
            _latestMovementCallback = null;
            callback?.Invoke();
            return;
        }

        _moveTween = mainCamera.transform.DOMove(position, duration)
            .OnComplete(() => { _latestMovementCallback = null; callback?.Invoke(); })
            .SetEase(ease);
    }

    public void LockControl()
    {
        _freeControlMode = false;
    }

    public void RecoverFreeControl()
    {
        _freeControlMode = true;
    }

    public void ResetCamera()
    {
        mainCamera.transform.position = _originalPosition;

        AdjustZoomLevel(_originalOrthoSize, 0);
    }

    private void KillTweens()
    {
        if (_moveTween.IsActive()) _moveTween.Kill();

        _latestMovementCallback?.Invoke();
        _latestMovementCallback = null;
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        _gameHasFocus = hasFocus;
    }
}
